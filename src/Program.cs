/*
 * Reads alert settings from the application configuration, opens the personal ("My") certificate
 * store of the current user or the local machine, and walks its certificates. Every certificate is
 * logged with its expiry date. Those with a readable private key whose issuer text appears in
 * settingThumbprints each add a line to one accumulated warning text. Two thresholds, today plus
 * the user days and today plus the admin days, or the two force settings, set the flags that
 * decide whether that text goes to a message box, to SendMail over SMTP, or both. Failures are
 * logged through LogWriter and written to the console instead of being thrown.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Configuration;
using System.Net.Mail;

using Logger;


namespace ClientCertChk
{
    public class Program
    {

        /// <summary>
        /// Interval kinds accepted by DateAdd; only some of them change the date there.
        /// </summary>
        public enum DateInterval
        {
            Day,
            DayOfYear,
            Hour,
            Minute,
            Month,
            Quarter,
            Second,
            Weekday,
            WeekOfYear,
            Year
        }


        /// <summary>
        /// Everything, settings parsing included, runs inside one outer try, so a bad setting ends
        /// the run with a single logged error and no alert.
        /// </summary>
        public static void Main(string[] args)
        {

            Logger.LogWriter w = new Logger.LogWriter();

            try
            {
                // Replaced and opened only when storeLocation is exactly "CurrentUser" or
                // "LocalMachine"; any other value leaves the loop reading this unopened instance.
                X509Store store = new X509Store();

                string subject = "";
                string issuer = "";
                string validTo;
                DateTime dtExpiration;

                // One snapshot of the clock, so both thresholds are measured from the same moment.
                DateTime dtCurrentDate = DateTime.Now;

                // Read Settings

                string settingThumbprints = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["settingThumbprints"], "q'q`q~q!q%q^q&q*q\"q/");
                string settingTitle = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMsgTitle"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");
                string settingT1 = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMsgText1"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");
                string settingT2 = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMsgText2"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");
                string settingT3 = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMsgText3"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");
                string settingT4 = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMsgText4"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");
                string settingDaysUser = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingDaysUser"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_");
                string settingDaysAdmin = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingDaysAdmin"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_");
                string settingAlertAdmin = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingAlwaysAlertAdmin"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_");
                string settingAlertUser = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingAlwaysAlertUser"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_");

                string settingMailServer = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMailServer"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q=");

                string settingMailTo = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMailTo"], "q'q`q~q!q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q=");
                string settingMailFrom = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["SettingMailFrom"], "q'q`q~q!q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q=");
                string settingStoreLocation = ValidateContent(System.Configuration.ConfigurationManager.AppSettings["storeLocation"], "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-");

                bool boolSendMail = false;
                bool boolAlertUser = false;

                // Needed stuff
                string stringMsgUser = string.Empty;

                // Thresholds are compared as tick counts. With SettingDaysUser = 30, lngUser is 30
                // days from now at the current time of day, and a certificate expiring before that
                // moment gives lngUser > lngExpiration. A non-numeric day setting throws
                // FormatException here, ending Main in its outer catch.
                long lngUser = Program.DateAdd(Program.DateInterval.Day, dtCurrentDate, Convert.ToInt32(settingDaysUser)).Ticks;
                long lngAdmin = Program.DateAdd(Program.DateInterval.Day, dtCurrentDate, Convert.ToInt32(settingDaysAdmin)).Ticks;


                w.Info("ClientCertChk :: Start.");
                Console.WriteLine("ClientCertChk :: Start.");


                // Get stores: User or Admin
                try
                {
                    // The match is exact and case-sensitive.
                    switch (settingStoreLocation)
                    {
                        case "CurrentUser":
                            store = new X509Store("My", StoreLocation.CurrentUser);
                            store.Open(OpenFlags.ReadOnly);
                            break;
                        case "LocalMachine":
                            store = new X509Store("My", StoreLocation.LocalMachine);
                            store.Open(OpenFlags.ReadOnly);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An open failure is logged and ends the run in the outer catch, so a
                    // store that failed to open is not reported as all certificates OK.
                    w.Error(ex.Message);
                    throw;
                }


                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    X509Certificate2 oCert = store.Certificates[i];
                    subject = oCert.Subject;
                    issuer = oCert.Issuer;
                    validTo = oCert.GetExpirationDateString();
                    // Parsed back with the current culture, the same culture that formatted the
                    // expiry string.
                    dtExpiration = DateTime.Parse(validTo);
                    long lngExpiration = dtExpiration.Ticks;

                    AsymmetricAlgorithm rsaKey = null;
                    try
                    {
                        // PrivateKey can throw when a key is present but cannot be read, and
                        // returns null when there is none. Both cases leave rsaKey null, so the
                        // certificate is skipped for alerting.
                        rsaKey = oCert.PrivateKey;
                    }
                    catch (Exception ex)
                    {
                        rsaKey = null;
                        Console.WriteLine("Certificate {0} has no private key", subject);
                        Console.WriteLine("Error :: " + ex.Message);

                        w.Error(string.Format("Certificate {0} has no private key", subject));
                        w.Error(ex.Message);
                    }

                    // Logged for every certificate, before the key and issuer filters, as
                    // day/month/year without zero padding.
                    w.Info(subject + " Valid To: " + dtExpiration.Day.ToString() + "/" + dtExpiration.Month.ToString() + "/" + dtExpiration.Year.ToString());

                    if (rsaKey != null)
                    {

                        // A substring test: the full issuer distinguished name must occur
                        // somewhere in settingThumbprints. An empty issuer yields index 0 and so
                        // counts as a match.
                        if (settingThumbprints.IndexOf(issuer) != -1)
                        {

                            Console.WriteLine(i.ToString() + ". " + subject);
                            Console.WriteLine("* Issuer Thumb " + issuer);
                            Console.WriteLine("* ValidTo " + validTo);
                            Console.WriteLine("");

                            // The outer test is the union of the two inner ones. boolAlertUser
                            // drives the message box and boolSendMail drives the mail. Both flags
                            // are only ever set to true, so one qualifying certificate is enough
                            // to trigger each.
                            if (lngUser > lngExpiration || lngAdmin > lngExpiration || settingAlertAdmin == "1" || settingAlertUser == "1")
                            {
                                if (lngUser > lngExpiration || settingAlertUser == "1")
                                {
                                    boolAlertUser = true;
                                }

                                if (lngAdmin > lngExpiration || settingAlertAdmin == "1")
                                {
                                    boolSendMail = true;
                                }
                            }

                            // Appended for every listed certificate with a key, not only
                            // near-expiry ones, so an alert lists all of them. Each entry reads
                            // T1"subject"T2(d/m/yyyy) T3, T4 and ends with a newline.
                            stringMsgUser += settingT1 + '"' + subject + '"' + settingT2 + "(" + dtExpiration.Day.ToString() + "/" + dtExpiration.Month.ToString() + "/" + dtExpiration.Year.ToString() + ") " + settingT3 + ", " + settingT4 + '\n';

                            w.Info(stringMsgUser);
                        }

                    }

                }

                // Non-empty means at least one certificate passed both filters. The alerts still
                // depend on the flags, so without them only the conditions are printed.
                if (stringMsgUser.Length != 0)
                {
                    Console.WriteLine("\nAlerts Conditions :");
                    Console.WriteLine("* User  alert is set to " + settingDaysUser + " Days.");
                    Console.WriteLine("* Admin alert is set to " + settingDaysAdmin + " Days.");

                    // Send Alert already ??
                    if (boolAlertUser) MessageBox.Show(stringMsgUser, settingTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // MessageBox.Show above is modal, so when both flags are set the mail goes out
                    // only after the user clicks OK.
                    if (boolSendMail) SendMail(settingMailTo, settingMailFrom, "ClientCertChk - Expiration Notice !", stringMsgUser, settingMailServer);

                }
                else
                {
                    // Reached when no certificate passed the key and issuer filters, whatever
                    // their expiry dates.
                    w.Info("ClientCertChk :: All Certificates OK !!!!");
                    Console.WriteLine("ClientCertChk :: All Certificates OK !!!!");
                }

                w.Info("ClientCertChk :: End.");
                Console.WriteLine("ClientCertChk :: End.");
            }
            catch (Exception ex)
            {
                //write out LogWriter Exceptions
                Console.WriteLine("Error :: " + ex.Message);
                w.Error(" Error :: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first min(count, length) characters: Left("abc", 5) is "abc" and Left("abc",
        /// 2) is "ab". A null or empty input, or a count below 1, gives an empty string.
        /// </summary>
        static public string Left(string str, int count)
        {
            if (String.IsNullOrEmpty(str) || count < 1)
            {
                return String.Empty;
            }
            return str.Substring(0, Math.Min(count, str.Length));
        }

        /// <summary>
        /// strRemovalChars is a list separated by 'q'. Its leading 'q' makes an empty first piece,
        /// which the IsNullOrEmpty check skips. If strField is null, as for a missing setting, the
        /// Replace call throws NullReferenceException, and Main's outer catch ends the run.
        /// </summary>
        static public string ValidateContent(string strField, string strRemovalChars)
        {
            string retVal = strField;
            string[] arrChar = strRemovalChars.Split('q');

            foreach (string str in arrChar)
            {
                if (!String.IsNullOrEmpty(str))
                    retVal = retVal.Replace(str, "");
            }
            return retVal;

        }

        /// <summary>
        /// Quarter adds three months per unit, so Quarter with val 2 adds six months. AddMonths
        /// clamps to the month's end, so 31 January plus one month lands on the last day of
        /// February. DayOfYear, Weekday and WeekOfYear match no branch and return dt unchanged.
        /// </summary>
        static public DateTime DateAdd(DateInterval interval, DateTime dt, int val)
        {
            if (interval == DateInterval.Year)
            {
                return dt.AddYears(val);
            }
            else if (interval == DateInterval.Month)
            {
                return dt.AddMonths(val);
            }
            else if (interval == DateInterval.Day)
            {
                return dt.AddDays(val);
            }
            else if (interval == DateInterval.Hour)
            {
                return dt.AddHours(val);
            }
            else if (interval == DateInterval.Minute)
            {
                return dt.AddMinutes(val);
            }
            else if (interval == DateInterval.Second)
            {
                return dt.AddSeconds(val);
            }
            else if (interval == DateInterval.Quarter)
            {
                return dt.AddMonths(val * 3);
            }
            return dt;
        }

        /// <summary>
        /// All errors are contained here and never reach Main. SmtpException is handled innermost.
        /// The MailMessage constructor throws for null, empty or malformed addresses, and those
        /// exceptions fall through to the outermost catch. Each call creates its own LogWriter.
        /// </summary>
        public static void SendMail(string smTo, string smFrom, string smSubject, string smBody, string smServer)
        {
            Logger.LogWriter w = new Logger.LogWriter();
            try
            {
                try
                {
                    MailMessage Msg = new MailMessage(smFrom, smTo, smSubject, smBody);

                    try
                    {
                        // Send
                        SmtpClient client = new SmtpClient(smServer);
                        client.Send(Msg);

                    }
                    catch (System.Net.Mail.SmtpException Se)
                    {
                        Console.WriteLine("{0}", Se.Message);
                        Console.WriteLine("Here is the full error message");
                        Console.Write("{0}", Se.ToString());
                        w.Error(Se.Message);
                    }
                }
                catch (IndexOutOfRangeException X)
                {
                    Console.WriteLine("Error :: " + X.Message);
                    w.Error(X.Message);
                }
            }
            catch (Exception X)
            {
                Console.WriteLine("Unknown Exception occurred {0}", X.Message);
                Console.WriteLine("Here is the Full Error Message");
                Console.WriteLine("{0}", X.ToString());
                w.Error(X.Message);
            }
        }


    }

}
