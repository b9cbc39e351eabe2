using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using System.IO;
using System.Windows.Forms;

namespace ObvoRo
{
    struct Toast
    {
        public string m_strContentXML;
        public int m_nOffset;

        public Toast(string strContentXML, int nOffset)
        {
            m_strContentXML = strContentXML;
            m_nOffset = nOffset;
        }
    }

    class Program
    {
        static string TOAST_GROUP = "TorreNix Reminder";            // Change this if you'd like to use a new group for the toasts.

        static bool m_bDebug = false;          // Pops up message boxes at various stages.
        static bool m_bDebugHook = false;      // Just pops the first command line argument up in a message box.

        // Entry point
        static void Main(string[] inputArgs)
        {
            // Validate number of args
            if (inputArgs.Count() < 1)
                return;

            // Register to handle unhandled exceptions
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

            // Get the OS version
            int nMajorVersion = Environment.OSVersion.Version.Major;
            int nMinorVersion = Environment.OSVersion.Version.Minor;

            // If we're running on OS that doesn't support toasts, kill the app
            if (nMajorVersion < 6 || ((nMajorVersion == 6 && nMinorVersion < 2)))
            {
                return;
            }

            if (m_bDebugHook)
            {
                // Display some debug info
                string messageBoxTitle = "Toast Scheduler Debug Hook";
                System.Windows.Forms.MessageBox.Show(inputArgs[0], messageBoxTitle, MessageBoxButtons.OK);

            }

            // Init vars
            string strAppID = "";
            bool bListSchedule = false;
            bool bCancelSchedule = false;
            Dictionary<string, string> PropertyList = new Dictionary<string, string>();
            List<Toast> toastList = new List<Toast>();

            // Parse inputs
            string[] inputArray = inputArgs[0].Split('|');
            for (int i = 0; i < inputArray.Length; i++)
            {
                if(inputArray[i] == "-add")
                {
                    // A trailing -add with too few tokens is ignored and the loop simply moves to
                    // the next token.
                    if (i + 2 < inputArray.Length)      // make sure there are enough command line args remaining for the -add cmd
                    {
                        // The time offset is in minutes, 0 means "now"
                        int timeOffset = 0;
                        // A non-numeric offset drops the toast; a negative offset is accepted and
                        // passed on as a time in the past.
                        if (Int32.TryParse(inputArray[i + 2], out timeOffset))
                        {
                            // Order matters: -appID must come before -add in the string, or the
                            // toast is silently dropped because strAppID is still empty at that
                            // point.
                            if (strAppID.Length > 0)            // we need the AppID before we can add the toast.
                                toastList.Add(new Toast(inputArray[i + 1], timeOffset));
                        }
                            
                        // The two tokens are skipped even when the offset fails to parse, so a bad
                        // "-add|a.xml|x" consumes "x" rather than treating it as an option.
                        i += 2;
                    }
                }
                else
                if (inputArray[i] == "-appID")
                {
                    if (i + 1 < inputArray.Length)      // make sure there are enough command line args remaining for the -appID cmd
                    {
                        // App ID should follow the -appID command
                        strAppID = inputArray[i + 1];
                        i++;
                    }
                }
                else
                if (inputArray[i] == "-property")
                {
                    if (i + 2 < inputArray.Length)      // make sure there are enough command line args remaining for the -property cmd
                    {
                        // property string takes two params: propString|propVal; a repeated key keeps its last value
                        PropertyList[inputArray[i + 1]] = inputArray[i + 2];
                        i += 2;
                    }
                }
                else
                if (inputArray[i] == "-cancel")
                {
                    bCancelSchedule = true;
                }
                else
                if (inputArray[i] == "-list")
                {
                    bListSchedule = true;
                }
                else
                if (inputArray[i] == "-debug")
                {
                    // Enable debug mode. This pops up message boxes at various times to give some insight into potentials issues.
                    m_bDebug = true;
                }
            }
            
            // Wrap all this in a try/catch block
            try
            {
                // Hidden toast instructs OS that you'll be immediately displaying a regular toast. This helps with performance and resource utilization.
                if (strAppID.Length > 0)
                {
                    // The hidden toast is sent only when there is something to add; it also clears
                    // this app's notification history.
                    if (toastList.Count() > 0)
                        HiddenToast(strAppID);

                    // Cancelling runs before the new toasts are added, so "-cancel" together with
                    // "-add" replaces the old schedule instead of wiping the new one.
                    if (bCancelSchedule)
                        // Cancel all TorreNix toast related to strAppID
                        CancelAllToasts(strAppID);

                    // Show or schedule each requested toast
                    foreach (Toast toastItem in toastList)
                    {
                        // An offset of exactly 0 shows the toast now; any other value schedules it
                        // that many minutes from the current local time, e.g. 90 gives now plus
                        // 1.5 hours.
                        if(toastItem.m_nOffset == 0)
                            ShowToast(strAppID, toastItem.m_strContentXML, PropertyList);
                        else
                            ScheduleToast(strAppID, toastItem.m_strContentXML, System.DateTimeOffset.Now.AddMinutes(toastItem.m_nOffset), PropertyList);
                    }

                    // Listing runs last, so it includes toasts scheduled in this same run.
                    if (bListSchedule)
                        ListScheduledToasts(strAppID);
                }
            }
            catch (Exception e)
            {
                if (m_bDebug)
                {
                    // Display some debug info
                    string messageBoxTitle = "Toast Scheduler Exception";
                    System.Windows.Forms.MessageBox.Show(e.Message + "\n\n" + e.TargetSite + "\n\n" + (e.InnerException != null ? e.InnerException.ToString() : "") + "\n\n" + e.StackTrace, messageBoxTitle, MessageBoxButtons.OK);
                }
            }
        }

        static void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Outside debug mode unhandled exceptions are not shown at all.
            if (!m_bDebug)
                return;

            Exception e = (Exception)args.ExceptionObject;

            // Display some debug info
            string messageBoxTitle = "Toast Scheduler Exception";
            string messageBoxText = e.Message + "\n\n" + e.TargetSite + "\n\n" + (e.InnerException != null ? e.InnerException.ToString() : "") + "\n\n" + e.StackTrace;
            MessageBoxButtons messageBoxType = MessageBoxButtons.OK;
            System.Windows.Forms.MessageBox.Show(messageBoxText, messageBoxTitle, messageBoxType);
        }

        // Hidden toast instructs OS that you'll be immediately displaying a regular toast. This helps with performance and resource utilization.
        static void HiddenToast(string strAppID)
        {
            try
            {
                XmlDocument hiddenToast = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

                var toast = new ToastNotification(hiddenToast);
                // SuppressPopup keeps this toast from appearing on screen; it is sent only to
                // prepare the notifier.
                toast.SuppressPopup = true;
                toast.Group = TOAST_GROUP;

                var toastNotifier = ToastNotificationManager.CreateToastNotifier(strAppID);
                toastNotifier.Show(toast);

                // Clearing right after Show removes the hidden toast and every other toast of this
                // app from the action centre.
                ToastNotificationManager.History.Clear(strAppID);
            }
            catch (Exception e)
            {
                // Make the exception handler deal with it
                throw e;
            }
        }

        // Instantly show a notification
        static void ShowToast(string strAppID, string strXmlPath, Dictionary<string, string> PropertyList)
        {
            try
            {
                string strXml = File.ReadAllText(strXmlPath);

                // replace ALL matches of the input string properties
                foreach(var pair in PropertyList)
                {
                    // Placeholders are written as [Key] in the template and every occurrence is
                    // replaced; values go in unescaped, so a value holding XML markup can make
                    // LoadXml fail.
                    strXml = strXml.Replace("[" + pair.Key + "]", pair.Value);
                }

                // Show value of strXml after all the replacements
                if (m_bDebug)
                {
                    // Display some debug info
                    string messageBoxTitle = "Final XML String";
                    System.Windows.Forms.MessageBox.Show(strXml, messageBoxTitle, MessageBoxButtons.OK);
                }

                // Load the toast XML
                var template = new XmlDocument();
                // Replacement happens on raw text before parsing, so the template only has to be
                // valid XML after substitution.
                template.LoadXml(strXml);

                ToastNotifier toastNotifier = ToastNotificationManager.CreateToastNotifier(strAppID);
                ToastNotification notification = new ToastNotification(template);

                toastNotifier.Show(notification);
            }
            catch (Exception e)
            {
                // Make the exception handler deal with it
                throw e;
            }
        }

        /// <summary>
        /// Convenience overload with no placeholder values.
        /// </summary>
        static void ScheduleToast(string strAppID, string strXmlPath, System.DateTimeOffset deliveryTime)
        {
            Dictionary<string, string> PropertyList = new Dictionary<string, string>();
            ScheduleToast(strAppID, strXmlPath, deliveryTime, PropertyList);
        }

        // Show a notification at some point in the future
        static void ScheduleToast(string strAppID, string strXmlPath, System.DateTimeOffset deliveryTime, Dictionary<string, string> PropertyList)
        {
            string strXml = File.ReadAllText(strXmlPath);

            // replace ALL matches of the input string properties
            foreach (var pair in PropertyList)
            {
                strXml = strXml.Replace("[" + pair.Key + "]", pair.Value);
            }

            // Show value of strXml after all the replacements
            if (m_bDebug)
            {
                // Display some debug info
                string messageBoxTitle = "Final XML String";
                System.Windows.Forms.MessageBox.Show(strXml, messageBoxTitle, MessageBoxButtons.OK);
            }

            // Load the toast XML
            var template = new XmlDocument();
            template.LoadXml(strXml);

            ScheduleToast(strAppID, template, deliveryTime);
        }

        static void ScheduleToast(string strAppID, XmlDocument toastXml, System.DateTimeOffset deliveryTime)
        {
            try
            {
                ScheduledToastNotification toast = new ScheduledToastNotification(toastXml, deliveryTime);
                // The group tag is what CancelAllToasts and ListScheduledToasts filter on, so
                // toasts without it are left out by both.
                toast.Group = TOAST_GROUP;

                // A new Random per call is seeded from the clock, so toasts scheduled in quick
                // succession can get the same Id; Ids range from 0 to 99999999.
                var random = new Random();
                toast.Id = Math.Floor(random.NextDouble() * 100000000).ToString();

                ToastNotificationManager.CreateToastNotifier(strAppID).AddToSchedule(toast);
            }
            catch (Exception e)
            {
                // Make the exception handler deal with it
                throw e;
            }
        }

        static void CancelAllToasts(string strAppID)
        {
            try
            {
                ToastNotifier toastNotifier = ToastNotificationManager.CreateToastNotifier(strAppID);
                var scheduledToasts = toastNotifier.GetScheduledToastNotifications();

                // Removing entries while indexing is fine here because
                // GetScheduledToastNotifications returns a list obtained before the loop and the
                // loop does not change it.
                for (int i = 0; i < scheduledToasts.Count; i++)
                {
                    var scheduledToast = scheduledToasts[i];

                    if (scheduledToast.Group == TOAST_GROUP)
                    {
                        toastNotifier.RemoveFromSchedule(scheduledToast);
                    }
                }

                // RemoveGroup clears only this group's delivered toasts, then Clear removes the
                // rest of the app's history as well.
                ToastNotificationManager.History.RemoveGroup(TOAST_GROUP, strAppID);
                ToastNotificationManager.History.Clear(strAppID);
            }
            catch (Exception e)
            {
                // Make the exception handler deal with it
                throw e;
            }
        }

        static void ListScheduledToasts(string strAppID)
        {
            try
            {
                // Each matching delivery time is appended on its own line.
                string messageBoxText = "Scheduled toasts for \"" + strAppID + "\"\n";
                string messageBoxTitle = "Toast List";
                MessageBoxButtons buttons = MessageBoxButtons.OK;

                var scheduledToasts = ToastNotificationManager.CreateToastNotifier(strAppID).GetScheduledToastNotifications();

                for (int i = 0; i < scheduledToasts.Count; i++)
                {
                    var scheduledToast = scheduledToasts[i];

                    if (scheduledToast.Group == TOAST_GROUP)
                    {
                        // DeliveryTime prints in the default DateTimeOffset format, including its
                        // UTC offset.
                        messageBoxText += scheduledToast.DeliveryTime.ToString() + "\n";
                    }
                }

                MessageBox.Show(messageBoxText, messageBoxTitle, buttons);
            }
            catch (Exception e)
            {
                // Make the exception handler deal with it
                throw e;
            }
        }
    }
}
