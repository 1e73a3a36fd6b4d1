/*
 * Entry point: configures log4net, loads settings, then shows a modal splash window while the
 * updater and the app launcher run on their own threads. The window is sized from the splash image
 * plus a 20-pixel status label. A WinForms timer refreshes the status every two seconds and
 * disposes the form once the app has launched, which ends ShowDialog and lets Main return. The
 * worker threads are foreground threads, so the process stays alive until they finish. Asset paths
 * are relative to the current directory.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Ionic.Zip;
using log4net;


namespace AppLauncer
{
    class LauncherMain
    {
        private LProperties properties = new LProperties();

        private Label statusLine;
        private LLog log = new LLog("Main");
        private Updater updater;
        private App app;
        private Form form;

        void init()
        {
            // init logs
            log4net.Config.XmlConfigurator.Configure(new FileInfo("assets\\config.xml"));

            // init props
            properties.init("assets\\ini\\settings.ini");
            log.WriteLine("\n*** Launcher : "+properties.getAppName()+" "+DateTime.Now);

            showForm();
        }

        void showForm()
        {
            using (form= new Form())
            {
                if (properties.getBorderless())
                {
                    form.FormBorderStyle = FormBorderStyle.None;
                }
                form.Text = this.properties.getTitle();
                log.WriteLine("Launching");

                Image img = Image.FromFile(Path.Combine("assets", "img", "splash.png"));
                int formW = img.Width;
                int formH = img.Height + 20;

                PictureBox pBox = new PictureBox();
                pBox.Image = img;
                pBox.Width = formW;
                pBox.Height = img.Height;
                form.Controls.Add(pBox);

                statusLine = new Label();
                statusLine.Text = this.properties.get("url.update");
                statusLine.Width = formW;
                statusLine.Height = 20;
                statusLine.Top = formH - 20;
                form.Controls.Add(statusLine);

                Screen myScreen = Screen.FromControl(form);
                Rectangle area = myScreen.WorkingArea;
                form.StartPosition = FormStartPosition.Manual;
                // Centres the window but clamps it to the working area's top-left corner, so a
                // splash larger than the screen starts at that corner rather than off screen.
                form.Location = new Point(Math.Max(area.X, area.X + (area.Width - formW) / 2), Math.Max(area.Y, area.Y + (area.Height - formH) / 2));
                form.Size = new System.Drawing.Size(formW, formH);

                // The updater is created first, so its thread may see getApp() return null; its
                // loop condition allows for that.
                updater = new Updater(this);
                app = new App(this);

                // start the timer
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Tick += new EventHandler(timerTick);
                timer.Interval = 2000; // in miliseconds

                timer.Start();

                form.ShowDialog();
            }
        }

        /// <summary>
        /// Runs on the UI thread and reads flags that the worker threads set.
        /// </summary>
        private void timerTick(Object myObject, EventArgs myEventArgs)
        {
            statusLine.Text = "Status " + this.getInfo();

            if (app.isLaunched())
            {
                // Disposing the form closes the dialog, which ends showForm's using block and then
                // Main.
                form.Dispose();
                log.WriteLine("closing log");
            }
        }

        public App getApp()
        {
            return app;
        }

        private String getInfo()
        {
            // During an update the status shows the download; otherwise it shows the launcher's
            // message.
            if (updater.isUpdating())
            {
                return updater.getInfo();
            }
            else
            {
                return app.getInfo();
            }
        }

        public bool isUpdating()
        {
            return updater.isUpdating();
        }

        public LProperties getProperties()
        {
            return this.properties;
        }

        static void Main()
        {
            LauncherMain lm = new LauncherMain();
            lm.init();
        }

    }
}
