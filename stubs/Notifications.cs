// Stand-in for the Windows toast platform (Windows.UI.Notifications), which these machines lack.
// Each app's schedule and history (its delivered toasts) last between runs in one XML file under
// the user's local application data folder: WindowsNotifications/toasts.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType
    {
        ToastText02
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }

        // A new document holding the template: a binding that names it, with two empty texts.
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var content = new XmlDocument();
            content.LoadXml("<toast><visual><binding template=\"" + type + "\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return content;
        }
    }

    public class ToastNotification
    {
        internal readonly XmlDocument Content;

        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public bool SuppressPopup { get; set; }
        public string Group { get; set; }
    }

    public class ScheduledToastNotification
    {
        internal readonly string Xml;

        public ScheduledToastNotification(XmlDocument content, DateTimeOffset deliveryTime)
        {
            Xml = content.OuterXml;
            DeliveryTime = deliveryTime;
        }

        public DateTimeOffset DeliveryTime { get; }
        public string Group { get; set; }
        public string Id { get; set; }
    }

    public class ToastNotifier
    {
        readonly string applicationId;

        internal ToastNotifier(string applicationId)
        {
            this.applicationId = applicationId;
        }

        // Adds the toast to the app's history and, unless suppressed, pops it up as one line.
        public void Show(ToastNotification notification)
        {
            ToastStore.Change(applicationId, app => app.Add(new XElement("delivered",
                new XAttribute("group", notification.Group ?? ""), XElement.Parse(notification.Content.OuterXml))));
            if (!notification.SuppressPopup)
            {
                var texts = notification.Content.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(text => text.InnerText);
                Console.WriteLine(applicationId + ": " + string.Join(" | ", texts));
            }
        }

        public void AddToSchedule(ScheduledToastNotification scheduledToast)
        {
            ToastStore.Change(applicationId, app => app.Add(new XElement("scheduled",
                new XAttribute("id", scheduledToast.Id ?? ""), new XAttribute("group", scheduledToast.Group ?? ""),
                new XAttribute("time", scheduledToast.DeliveryTime.ToString("o")), XElement.Parse(scheduledToast.Xml))));
        }

        public void RemoveFromSchedule(ScheduledToastNotification scheduledToast)
        {
            ToastStore.Change(applicationId, app => app.Elements("scheduled").FirstOrDefault(entry =>
                (string)entry.Attribute("id") == (scheduledToast.Id ?? "") && (string)entry.Attribute("group") == (scheduledToast.Group ?? "")
                && ToastStore.DeliveryTime(entry) == scheduledToast.DeliveryTime)?.Remove());
        }

        // A new list, so that the caller may remove toasts from the schedule while it goes through it.
        public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications()
        {
            var scheduledToasts = new List<ScheduledToastNotification>();
            ToastStore.Change(applicationId, app =>
            {
                foreach (var entry in app.Elements("scheduled"))
                {
                    var content = new XmlDocument();
                    content.LoadXml(entry.Elements().First().ToString());
                    scheduledToasts.Add(new ScheduledToastNotification(content, ToastStore.DeliveryTime(entry))
                    {
                        Id = (string)entry.Attribute("id"),
                        Group = (string)entry.Attribute("group")
                    });
                }
            });
            return scheduledToasts;
        }
    }

    public class ToastNotificationHistory
    {
        public void Clear(string applicationId)
        {
            ToastStore.Change(applicationId, app => app.Elements("delivered").Remove());
        }

        public void RemoveGroup(string group, string applicationId)
        {
            ToastStore.Change(applicationId, app => app.Elements("delivered").Where(entry => (string)entry.Attribute("group") == group).Remove());
        }
    }

    static class ToastStore
    {
        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsNotifications", "toasts.xml"); }
        }

        internal static DateTimeOffset DeliveryTime(XElement entry)
        {
            return DateTimeOffset.Parse((string)entry.Attribute("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        // Reads the file, delivers the app's toasts whose time has come (they leave the schedule
        // and join the history), lets change read or edit the app's entry, and writes the file.
        internal static void Change(string applicationId, Action<XElement> change)
        {
            var file = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("apps"));
            var app = file.Root.Elements("app").FirstOrDefault(entry => (string)entry.Attribute("id") == applicationId);
            if (app == null)
                file.Root.Add(app = new XElement("app", new XAttribute("id", applicationId)));

            // Due toasts are delivered only when a later call for the same app runs this method,
            // unlike the Windows toast platform, which delivers a scheduled toast at its time
            // whether or not the app calls it again.
            foreach (var due in app.Elements("scheduled").Where(entry => DeliveryTime(entry) <= DateTimeOffset.Now).ToList())
            {
                due.Remove();
                app.Add(new XElement("delivered", due.Attribute("group"), due.Elements()));
            }

            change(app);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            file.Save(FilePath);
        }
    }
}
