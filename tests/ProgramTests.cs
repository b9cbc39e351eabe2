using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace ObvoRo.Tests
{
    // Starts the program as its users do and reads what it leaves: the toast it printed, the
    // stand-in's file and the message boxes. The tests share them, so they stay in one class and
    // run one at a time, each with an app ID of its own.
    public class ProgramTests
    {
        static readonly Type Program = Assembly.Load("ObvoRo").GetType("ObvoRo.Program");
        /// <summary>
        /// Main must be static and non-public for these flags to find it; otherwise Main is null
        /// and every Invoke throws.
        /// </summary>
        static readonly MethodInfo Main = Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// The field is static, so the GUID is drawn once and every fact of this run shares the
        /// folder and its toast file.
        /// </summary>
        static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ObvoRo.Tests." + Guid.NewGuid());
        static readonly string Template = Path.Combine(DataFolder, "toast.xml");

        // Caption and text of each message box of the last run, which the tests close.
        readonly List<string> boxes = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each fact, so the variable and the template are set
        /// again before each one.
        /// </summary>
        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Template, "<toast><visual><binding template=\"ToastGeneric\"><text>Hi [Name]</text><text>Bye [Name]</text></binding></visual></toast>");
        }

        // Runs Main with the commands joined by '|', as one argument; returns what it printed.
        string Run(params string[] commands)
        {
            // m_bDebug is static, so a -debug run would otherwise carry its value into the next
            // run; the last run of DebugShowsFinalXmlAndExceptions relies on this reset.
            Program.GetField("m_bDebug", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            boxes.Clear();
            var printed = new StringWriter();
            var output = Console.Out;
            EventHandler close = (sender, e) =>
            {
                // Idle fires whenever a shown box's message loop runs out of messages, so each box
                // is recorded and closed as soon as it appears; the list is copied first because
                // closing a form changes OpenForms.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList())
                {
                    // The text comes from the box form's non-public msgbox_text field; a form
                    // without that field makes GetField return null and this line throws.
                    boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.Close();
                }
            };
            // Output and the handler are restored in finally, so a Main that throws leaves later
            // facts neither printing into this writer nor closing their boxes.
            Console.SetOut(printed);
            Application.Idle += close;
            try
            {
                // For example, Run("-appID", "Show", "-add", Template, "0") passes the single
                // argument "-appID|Show|-add|<template path>|0".
                Main.Invoke(null, new object[] { new[] { string.Join("|", commands) } });
            }
            finally
            {
                Application.Idle -= close;
                Console.SetOut(output);
            }
            return printed.ToString();
        }

        // The app's entries of one kind ("scheduled" or "delivered") in the stand-in's file.
        static List<XElement> Entries(string appId, string kind)
        {
            var file = Path.Combine(DataFolder, "WindowsNotifications", "toasts.xml");
            // Before any run has written the file, every kind of entry counts as empty.
            if (!File.Exists(file))
                return new List<XElement>();
            // Reading the file here runs no delivery, so a toast whose time has passed still
            // counts as scheduled until the program next runs for that app.
            return XDocument.Load(file).Root.Elements("app").Where(app => (string)app.Attribute("id") == appId).Elements(kind).ToList();
        }

        static DateTimeOffset DeliveryTime(XElement scheduled)
        {
            return DateTimeOffset.Parse((string)scheduled.Attribute("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        [Fact]
        public void ShowsToastNowWithPropertiesAfterClearingHistory()
        {
            Run("-appID", "Show", "-property", "Name", "Ann", "-add", Template, "0");
            // A single delivered entry after two shows means the second run cleared the app's
            // history before showing.
            var printed = Run("-appID", "Show", "-property", "Name", "Bob", "-add", Template, "0");

            Assert.Equal("Show: Hi Bob | Bye Bob" + Environment.NewLine, printed);
            var history = Assert.Single(Entries("Show", "delivered"));
            Assert.Contains("Hi Bob", history.Value);

            // With Name given twice, the later value, Cy, is the one that is expected.
            printed = Run("-appID", "Show", "-property", "Name", "Ann", "-property", "Name", "Cy", "-add", Template, "0");
            Assert.Equal("Show: Hi Cy | Bye Cy" + Environment.NewLine, printed);
        }

        [Fact]
        public void SchedulesToastInGroupWithProperties()
        {
            var printed = Run("-appID", "Schedule", "-property", "Name", "Cy", "-add", Template, "90");

            Assert.Equal("", printed);
            var scheduled = Assert.Single(Entries("Schedule", "scheduled"));
            Assert.Equal("TorreNix Reminder", (string)scheduled.Attribute("group"));
            // The program reads Now before this line does, so its time lies at most 90 minutes
            // ahead, and at least 89 as long as the run takes under a minute.
            Assert.InRange(DeliveryTime(scheduled), DateTimeOffset.Now.AddMinutes(89), DateTimeOffset.Now.AddMinutes(90));
            Assert.Contains("Hi Cy", scheduled.Value);
        }

        [Fact]
        public void CancelRemovesScheduleAndHistoryBeforeAdding()
        {
            // The toast due in 0 minutes is delivered at once and the one due in 60 stays
            // scheduled, so -cancel has one of each to remove.
            Run("-appID", "Cancel", "-add", Template, "60", "-add", Template, "0");
            Run("-appID", "Cancel", "-cancel");

            Assert.Empty(Entries("Cancel", "scheduled"));
            Assert.Empty(Entries("Cancel", "delivered"));

            Run("-appID", "Cancel", "-add", Template, "60");
            // -cancel follows -add 30 here, yet the 30-minute toast survives, so cancelling is
            // expected to happen before any adding.
            Run("-appID", "Cancel", "-add", Template, "30", "-cancel");

            var scheduled = Assert.Single(Entries("Cancel", "scheduled"));
            Assert.InRange(DeliveryTime(scheduled), DateTimeOffset.Now.AddMinutes(29), DateTimeOffset.Now.AddMinutes(30));
        }

        [Fact]
        public void ListShowsDeliveryTimeOfEachScheduledToast()
        {
            Run("-appID", "List", "-add", Template, "60", "-add", Template, "120");
            Run("-appID", "List", "-list");

            var box = Assert.Single(boxes);
            Assert.StartsWith("Toast List: Scheduled toasts for \"List\"", box);
            Assert.Equal(2, Entries("List", "scheduled").Count);
            foreach (var scheduled in Entries("List", "scheduled"))
                Assert.Contains(DeliveryTime(scheduled).ToString(), box);
        }

        [Fact]
        public void DebugShowsFinalXmlAndExceptions()
        {
            Run("-appID", "Debug", "-debug", "-property", "Name", "Di", "-add", Template, "0", "-add", Template, "60");

            Assert.Equal(2, boxes.Count);
            Assert.All(boxes, box => Assert.StartsWith("Final XML String: <toast>", box));
            Assert.All(boxes, box => Assert.Contains("Hi Di", box));

            // A template file that does not exist is expected to raise an exception that -debug
            // reports in a box.
            Run("-appID", "Debug", "-debug", "-add", "missing.xml", "0");
            Assert.StartsWith("Toast Scheduler Exception: ", Assert.Single(boxes));

            Run("-appID", "Debug", "-add", "missing.xml", "0");
            Assert.Empty(boxes);
        }

        [Fact]
        public void ArgumentChecksDropToasts()
        {
            // Called directly rather than through Run: Main must return normally with no
            // arguments, since Invoke would rethrow any exception and fail the fact.
            Main.Invoke(null, new object[] { new string[0] });
            // Each of these runs breaks one rule: -appID after -add, minutes that are not a
            // number, no app ID, or no minutes; none may leave an entry for Args.
            Run("-add", Template, "0", "-appID", "Args");
            Run("-appID", "Args", "-add", Template, "soon");
            Run("-add", Template, "0");
            var printed = Run("-appID", "Args", "-add", Template);

            Assert.Equal("", printed);
            Assert.Empty(Entries("Args", "scheduled"));
            Assert.Empty(Entries("Args", "delivered"));
        }
    }
}
