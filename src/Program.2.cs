using System;
using System.Configuration;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom;
using System.Windows.Forms;

namespace ClientCertChk
{
    public class Program
    {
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

        public static void Main(string[] args)
        {
            string strMessage = string.Empty;
            // Each list holds characters separated by 'q', which ValidateContent splits on; a 'q'
            // can therefore never be listed as a removable character. Lists 2 and 3 also strip
            // '.', ',' and '-', so settings cleaned with them cannot keep those characters.
            string strReplaceChar1 = "q'q`q~q!q%q^q&q*q\"q/";
            string strReplaceChar2 = "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=q_q-";
            string strReplaceChar3 = "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q.q,q<q>q/q+q=_";
            string strReplaceChar4 = "q'q`q~q!q@q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q=";
            string strReplaceChar5 = "q'q`q~q!q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q=";
            try
            {
                X509Store store = new X509Store();
                DateTime nowDate = DateTime.Now;
                string strThumbprints = ValidateContent(ConfigurationManager.AppSettings["settingThumbprints"], strReplaceChar1);
                string strMessageTitle = ValidateContent(ConfigurationManager.AppSettings["SettingMsgTitle"], strReplaceChar2);
                string strMessageText1 = ValidateContent(ConfigurationManager.AppSettings["SettingMsgText1"], strReplaceChar2);
                string strMessageText2 = ValidateContent(ConfigurationManager.AppSettings["SettingMsgText2"], strReplaceChar2);
                string strMessageText3 = ValidateContent(ConfigurationManager.AppSettings["SettingMsgText3"], strReplaceChar2);
                string strMessageText4 = ValidateContent(ConfigurationManager.AppSettings["SettingMsgText4"], strReplaceChar2);
                string strDaysUser = ValidateContent(ConfigurationManager.AppSettings["SettingDaysUser"], strReplaceChar3);
                string strDaysAdmin = ValidateContent(ConfigurationManager.AppSettings["SettingDaysAdmin"], strReplaceChar3);
                string strAlwaysAlertAdmin = ValidateContent(ConfigurationManager.AppSettings["SettingAlwaysAlertAdmin"], strReplaceChar3);
                string strAlwaysAlertUser = ValidateContent(ConfigurationManager.AppSettings["SettingAlwaysAlertUser"], strReplaceChar3);
                string strMailServer = ValidateContent(ConfigurationManager.AppSettings["SettingMailServer"], strReplaceChar4);
                string strMailTo = ValidateContent(ConfigurationManager.AppSettings["SettingMailTo"], strReplaceChar5);
                string strMailFrom = ValidateContent(ConfigurationManager.AppSettings["SettingMailFrom"], strReplaceChar5);
                string strStoreLocation = ValidateContent(ConfigurationManager.AppSettings["storeLocation"], strReplaceChar2);
                bool blnMailExpired = false;
                bool blnMsgExpired = false;
                // Admin
                long lngAdminLimit = (DateAdd(DateInterval.Day, nowDate, Convert.ToInt32(strDaysAdmin))).Ticks;
                // User
                long lngUserLimit = (DateAdd(DateInterval.Day, nowDate, Convert.ToInt32(strDaysUser))).Ticks;
                Console.WriteLine("ClientCertChk :: Start.");
                try
                {

                    switch (strStoreLocation)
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
                catch (Exception)
                {
                }
                // If the location setting matches neither case, or opening fails, the store
                // constructed above is never opened; its Certificates collection is then read
                // without opening it.
                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    X509Certificate2 cert = store.Certificates[i];
                    string strSubject = cert.Subject;
                    string strIssuer = cert.Issuer;
                    string strDate = cert.GetExpirationDateString();
                    // The expiration string is formatted in the current culture and parsed back
                    // with the same culture, giving local time to compare with DateTime.Now.
                    DateTime tDate = DateTime.Parse(strDate);
                    long lngExpDate = tDate.Ticks;
                    AsymmetricAlgorithm hasPrivateKey = null;
                    try
                    {
                        // Reading PrivateKey can throw, for example when the key cannot be
                        // accessed. Such a certificate is treated the same as one without a key
                        // and skipped.
                        hasPrivateKey = cert.PrivateKey;
                    }
                    catch (Exception error)
                    {
                        hasPrivateKey = null;
                        Console.WriteLine("Certificate {0} has no private key", strSubject);
                        Console.WriteLine("Error :: " + error.Message);
                    }
                    if (hasPrivateKey != null)
                    {
                        // Matches when the issuer's distinguished name occurs anywhere inside the
                        // configured setting, so a substring of a longer entry also matches. An
                        // issuer string containing characters stripped from the setting by
                        // ValidateContent will not match.
                        if (strThumbprints.IndexOf(strIssuer).ToString() != "-1")
                        {
                            Console.WriteLine(i.ToString() + ". " + strSubject);
                            Console.WriteLine("* Issuer Thumb " + strIssuer);
                            Console.WriteLine("* ValidTo " + strDate);
                            Console.WriteLine("");
                            // Ticks compare as plain instants. A limit greater than the expiry
                            // means expiry falls before now plus the configured days, e.g. 30 days
                            // from June 1 gives July 1, so a certificate expiring June 20 alerts.
                            // An already expired certificate also passes.
                            if (lngAdminLimit > lngExpDate || lngUserLimit > lngExpDate || strAlwaysAlertAdmin == "1" || strAlwaysAlertUser == "1")
                            {
                                // The flags are never reset inside the loop, so once set for one
                                // certificate they stay set for every later matching certificate.
                                if (lngUserLimit > lngExpDate || strAlwaysAlertUser == "1")
                                {
                                    blnMsgExpired = true;
                                }
                                if (lngAdminLimit > lngExpDate || strAlwaysAlertAdmin == "1")
                                {
                                    blnMailExpired = true;
                                }
                            }
                            // The message accumulates across certificates, so each later dialog or
                            // mail repeats every earlier matching certificate. Because text is
                            // appended just before the check, the length test below is never zero
                            // here and the "All Certificates OK" branch cannot run.
                            strMessage = strMessage + strMessageText1 + @"""" + strSubject + @"""" + strMessageText2 + "(" + tDate.Day + "/" + tDate.Month + "/" + tDate.Year + ") " + strMessageText3 + ", " + strMessageText4 + '\n';
                            if (strMessage.Length != 0)
                            {
                                Console.WriteLine("\nAlerts Conditions :");
                                Console.WriteLine("* User  alert is set to " + strDaysUser.ToString() + " Days.");
                                Console.WriteLine("* Admin alert is set to " + strDaysAdmin.ToString() + " Days.");
                                if (blnMsgExpired)
                                {
                                    MessageBox.Show(strMessage.ToString(), strMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                                if (blnMailExpired)
                                {
                                    // Mail failures are caught inside SendMail, so one failed send
                                    // does not stop the loop.
                                    SendMail(strMailTo, strMailFrom, "ClientCertChk - Expiration Notice !", strMessage.ToString(), strMailServer);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ClientCertChk :: All Certificates OK !!!!");
                            }
                            Console.WriteLine("ClientCertChk :: End.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error :: " + e.Message);
            }
        }

        /// <summary>
        /// Returns at most count characters from the start. Null, empty or count below 1 gives an
        /// empty string.
        /// </summary>
        public static string Left(string str, int count)
        {
            if (string.IsNullOrEmpty(str) || count < 1)
            {
                return string.Empty;
            }
            else
            {
                return str.Substring(0, Math.Min(count, str.Length));
            }
        }

        /// <summary>
        /// Removes every occurrence of each listed piece from the field. The 'q' separators produce
        /// empty entries, which are skipped because Replace rejects an empty search string. A null
        /// field throws NullReferenceException.
        /// </summary>
        public static string ValidateContent(string strField, string strRemovalChars)
        {
            string strStringToCheck = strField;
            string[] badCharacterList;
            // A leading 'q' yields an empty first element, e.g. "q'q`" splits into "", "'", "`".
            badCharacterList = strRemovalChars.Split('q');
            foreach (string badChar in badCharacterList)
            {
                if (!string.IsNullOrEmpty(badChar))
                {
                    strStringToCheck = strStringToCheck.Replace(badChar, "");
                }
            }
            return strStringToCheck;
        }

        /// <summary>
        /// Unsupported intervals (DayOfYear, Weekday, WeekOfYear) return the date unchanged.
        /// </summary>
        public static DateTime DateAdd(DateInterval interval, DateTime dt, int val)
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
                // A quarter is three months, so 2 quarters adds 6 months.
                return dt.AddMonths(val * 3);
            }
            else
            {
                return dt;
            }
        }

        /// <summary>
        /// All exceptions are caught and written to the console, so callers never see a send
        /// failure.
        /// </summary>
        public static void SendMail(string smTo, string smFrom, string smSubject, string smBody, string smServer)
        {
            try
            {
                try
                {
                    MailMessage message = new MailMessage(smFrom, smTo, smSubject, smBody);
                    try
                    {
                        SmtpClient sendmail = new SmtpClient(smServer);
                        sendmail.Send(message);
                    }
                    catch (SmtpException e)
                    {
                        Console.WriteLine("{0}", e.Message);
                        Console.WriteLine("Here is the full error message");
                        Console.Write("{0}", e.ToString());
                    }
                }
                catch (IndexOutOfRangeException e)
                {
                    Console.WriteLine("Error :: " + e.Message);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Unknown Exception occurred {0}", e.Message);
                Console.WriteLine("Here is the Full Error Message");
                Console.WriteLine("{0}", e.ToString());
            }

        }
    }
}
