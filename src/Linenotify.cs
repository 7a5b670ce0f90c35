/*
 * Sends a form-encoded POST to a notify endpoint, using the first argument as a bearer token and
 * the second and third as the message. Main can also post a second message with the time elapsed
 * since a start time given as the fourth argument. ValidtimeCheckandAdjust parses that start time
 * into a shared three-element array of hour, minute and second. The proxy is attached only when
 * account and password arguments are present. Only the first post's response is printed.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Specialized;
namespace Linenotify
{
    public class Program
    {
        static void Main(string[] args)
        {
            // Holds hour, minute and second as filled by ValidtimeCheckandAdjust. It stays all
            // zero when no time argument is given, so Start becomes midnight.
            int[] ParsedTimearray = new int[3];
            // Set only when account and password arguments exist, and decides whether the proxy is
            // attached to the client.
            bool Login = false;
            // Sending messages to the target that is associated with the token.
            // arg[0] have been filled with the token
            string YourToken = args[0];
            //Concatenate Message
            String Message = args[1] + " " + args[2];
            // The environment variable, when set, overrides the default endpoint.
            string Url = Environment.GetEnvironmentVariable("LINENOTIFY_URL") ?? "https://notify-api.line.me/api/notify";

            // Calculate Builder Time
            //First Check Time Validation

            if (args.Length >= 4)
            {
                // An invalid time ends the program with exit code 0 before anything is sent.
                if (ValidtimeCheckandAdjust(args, ParsedTimearray) != true)
                {
                    System.Console.WriteLine("Wrong Time parameter");
                    Environment.Exit(0);
                }
            }
            DateTime End = DateTime.Now;
            DateTime Start = new DateTime(2018, 12, 20, ParsedTimearray[0], ParsedTimearray[1], ParsedTimearray[2]);
            // Both moments sit on the same fixed day, so only the time of day counts; a start of
            // 9:05:00 with the clock at 10:20:30 gives 01:15:30.
            TimeSpan Interval = new DateTime(2018, 12, 20, End.Hour, End.Minute, End.Second) - Start;

            string sIP = Environment.GetEnvironmentVariable("LINENOTIFY_PROXY_IP") ?? "10.57.194.103";
            // int.Parse throws if the port variable is set to something that is not a number.
            int iPort = int.Parse(Environment.GetEnvironmentVariable("LINENOTIFY_PROXY_PORT") ?? "3128");

            WebProxy proxy = new WebProxy(sIP, iPort);
            // Arguments 5 and 6 are the proxy account and password; argument 4 is the optional
            // flag checked later.
            if (args.Length > 6)
            {
                string Account = args[5];
                string Password = args[6];
                proxy.Credentials = new NetworkCredential(Account, Password);
            }

            if (args.Length > 6)
            {
                Login = true;
            }



            using (WebClient client = new WebClient())
            {
                // Headers set here stay on the client, so the second upload reuses them.
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                client.Headers.Add("Authorization", "Bearer " + YourToken);
                if (Login == true)
                {
                    client.Proxy = proxy;
                }
                NameValueCollection data = new NameValueCollection();
                data["message"] = Message;
                // Only this first response is kept and printed; the build-time post's response is
                // discarded.
                byte[] response = client.UploadValues(Url, "POST", data);


                //If ( + T) printout the building time.
                if (args.Length >= 5)
                {
                    //Detect
                    if ((args[4][0] == '+') && (args[4][1] == 'T'))
                    {
                        string BuildingTime = "Build Time: ";
                        BuildingTime += Interval.ToString();
                        // The same form collection is reused, with its message value replaced by
                        // the elapsed time.
                        data["message"] = BuildingTime;
                        client.UploadValues(Url, "POST", data);
                    }
                }
                string responseInString = Encoding.UTF8.GetString(response);
                Console.WriteLine(responseInString);
            }
        }
        /// <summary>
        /// Reads args[3] as H:MM:SS or HH:MM:SS into AdjustArgs[0..2] and returns false at the
        /// first part out of range. Whether ':' sits at index 1 or 2 picks the layout.
        /// </summary>
        static Boolean ValidtimeCheckandAdjust(string[] Thisargs, int[] AdjustArgs)
        {
            int Calculation1 = 0;
            int Calculation2 = 0;
            // Echoes the raw time argument before it is parsed.
            Console.WriteLine(Thisargs[3]);
            if (Thisargs[3][1] == ':')
            {
                //Time Validation Check 1:11:11 0:00:00
                //Hour
                Calculation2 = (Thisargs[3][0] - 48);
                // Subtracting 48 turns an ASCII digit into its value, so a single-digit hour only
                // needs a bound of 9.
                if (Calculation2 > 9)
                {
                    return false;
                }
                else
                {
                    AdjustArgs[0] = Calculation2;
                }

                Calculation1 = Thisargs[3][2] - 48;
                Calculation2 = Thisargs[3][3] - 48;
                if (Calculation1 > 5)
                {
                    return false;
                }
                else if (Calculation2 > 9)
                {
                    return false;
                }
                // Tens and units are combined, so "4" then "7" gives 47.
                Calculation1 = Calculation1 * 10;
                Calculation1 = Calculation1 + Calculation2;
                AdjustArgs[1] = Calculation1;

                if (Thisargs[3][4] != ':')
                {
                    return false;
                }
                Calculation1 = Thisargs[3][5] - 48;
                Calculation2 = Thisargs[3][6] - 48;
                if (Calculation1 > 5)
                {
                    return false;
                }
                else if (Calculation2 > 9)
                {
                    return false;
                }
                Calculation1 = Calculation1 * 10;
                //second
                Calculation1 = Calculation1 + Calculation2;
                AdjustArgs[2] = Calculation1;

                return true;
            }
            else if (Thisargs[3][2] == ':')
            {
                //Hour
                Calculation1 = (Thisargs[3][0] - 48);
                Calculation2 = (Thisargs[3][1] - 48);
                // A tens digit above 2 is rejected early, and the combined check below rejects 24
                // to 29.
                if (Calculation1 > 2)
                {
                    return false;
                }
                else if (Calculation2 > 9)
                {
                    return false;
                }

                Calculation1 = Calculation1 * 10;
                Calculation1 = Calculation1 + Calculation2;
                if (Calculation1 > 23)
                {
                    return false;
                }
                AdjustArgs[0] = Calculation1;

                Calculation1 = Thisargs[3][3] - 48;
                Calculation2 = Thisargs[3][4] - 48;
                if (Calculation1 > 5)
                {
                    return false;
                }
                else if (Calculation2 > 9)
                {
                    return false;
                }
                Calculation1 = Calculation1 * 10;
                Calculation1 = Calculation1 + Calculation2;
                AdjustArgs[1] = Calculation1;

                if (Thisargs[3][5] != ':')
                {
                    return false;
                }
                Calculation1 = Thisargs[3][6] - 48;
                Calculation2 = Thisargs[3][7] - 48;
                if (Calculation1 > 5)
                {
                    return false;
                }
                else if (Calculation2 > 9)
                {
                    return false;
                }
                Calculation1 = Calculation1 * 10;
                //second
                Calculation1 = Calculation1 + Calculation2;
                AdjustArgs[2] = Calculation1;

                return true;
            }
            else
            {
                // Neither index 1 nor index 2 holds ':', so the layout is not recognised.
                return false;
            }

        }
    }
}
