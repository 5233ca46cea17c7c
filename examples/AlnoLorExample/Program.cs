using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AlnoLor;

namespace AlnoLorExample
{
    /// <summary>
    /// Does the host program's part: fills the appointment cache, sends a slot status change that
    /// the cache receives on loopback, prints the cache, then shows the password dialog.
    /// </summary>
    internal static class Program
    {
        private const int Port = 47811;

        [STAThread]
        private static void Main()
        {
            var cache = new AltatecWebAppointmentCache("127.0.0.1", Port);

            // The shipped bookings are moved to today so that they fall in the cache's window.
            var booked = new XmlDocument();
            booked.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BookedPatients.xml"));
            foreach (XmlElement date in booked.GetElementsByTagName("Date"))
            {
                date.InnerText = DateTime.Today.ToString("yyyy-MM-dd");
            }
            cache.RefeshBookedPatientsCache(booked.OuterXml, 60);

            // Slot 101 arrives: status 2 moves it to the arrived list.
            cache.SendMessage(new ChangeSlotStatusMessage(7, 101, 2, "Arrived", 0).Send());
            Thread.Sleep(1000);

            Console.WriteLine("Booked:  " + cache.BuildAppointmentCacheXML(AltatecWebAppointmentCache.AppointmentType.BookedAppointments, 1440, 1440));
            Console.WriteLine("Arrived: " + cache.BuildAppointmentCacheXML(AltatecWebAppointmentCache.AppointmentType.ArrivedAppointment, 1440, 1440));

            using (var dialog = new fnSetPassword())
            {
                dialog.tbUserName.Text = "practice.manager";
                dialog.tbCDB.Text = "12345";
                // Nobody answers the dialog here, so it closes itself after a few seconds.
                var timer = new System.Windows.Forms.Timer { Interval = 3000 };
                timer.Tick += (sender, e) => dialog.Close();
                timer.Start();
                Console.WriteLine("Password dialog: " + dialog.ShowDialog());
            }
        }
    }
}
