/*
 * Runs the built launcher as a separate mono process against an update feed that a background
 * thread serves from an in-memory dictionary, then checks what it installed and ran. Each test
 * first calls publish to fill the feed, then start to write settings.ini and spawn the launcher,
 * then waitFor to poll files or the process. The served shell script writes its working directory
 * and arguments to ran.txt, which is how a test sees the expanded launch command. Dispose kills a
 * running launcher, stops the listener and removes the temporary tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AppLauncher.Tests
{
    // Runs the built AppLauncher.exe as its users start it (mono, MONO_IOMAP=all, the display of
    // xvfb-run) against an update feed served on 127.0.0.1 by the test's own HttpListener.
    public class LauncherTest : IDisposable
    {
        /// <summary>
        /// Body of each .sh zip entry: writes pwd, $0 and each argument, one per line, to ran.txt
        /// in the current directory, then blocks while a file named hold exists there, so a test
        /// can keep the app alive.
        /// </summary>
        private const String Script = "pwd > ran.txt\necho \"$0\" >> ran.txt\nfor a in \"$@\"; do echo \"$a\" >> ran.txt; done\nwhile [ -f hold ]; do sleep 0.2; done\n";

        /// <summary>
        /// Unique per test instance and holds work, appdata and tmp, so Dispose removes everything
        /// a run leaves behind.
        /// </summary>
        private readonly String root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid());
        private readonly String appPath;
        /// <summary>
        /// Maps a request path, minus its leading slash, to the bytes served; the serving thread
        /// reads it while tests write it, so each access locks it.
        /// </summary>
        private readonly Dictionary<String, byte[]> feed = new Dictionary<String, byte[]>();
        private readonly HttpListener server = new HttpListener();
        private readonly String url;
        private Process launcher;

        public LauncherTest()
        {
            appPath = Path.Combine(root, "appdata", "SampleApp");
            // Binding port 0 lets the OS pick a free loopback port, which is read and released so
            // the HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server.Prefixes.Add(url + "/");
            server.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = server.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and that ends this
                    // thread.
                    return;
                }
                byte[] body;
                lock (feed)
                {
                    // An unpublished path leaves body null and is answered with 404, which is how
                    // tests make a download fail.
                    feed.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
                }
                // answered as python3's http.server answers: HTTP/1.0, the length given, then closed
                context.Response.ProtocolVersion = HttpVersion.Version10;
                context.Response.KeepAlive = false;
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.Close(body ?? new byte[0], false);
            }
        }

        /// <summary>
        /// packages alternates a name and a comma-separated entry list, so ("lib-1.0",
        /// "a.jar,b.jar") serves lib-1.0.zip with two entries; earlier feed entries are kept.
        /// </summary>
        private void publish(String updateList, params String[] packages)
        {
            lock (feed)
            {
                feed["update.lst"] = Encoding.UTF8.GetBytes(updateList);
                for (int i = 0; i < packages.Length; i += 2)
                {
                    MemoryStream zip = new MemoryStream();
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                    {
                        foreach (String entry in packages[i + 1].Split(','))
                        {
                            using (StreamWriter w = new StreamWriter(archive.CreateEntry(entry).Open()))
                            {
                                // Entries that are not scripts hold their own name as content.
                                w.Write(entry.EndsWith(".sh") ? Script : entry);
                            }
                        }
                    }
                    // Read only after the archive is disposed, because the zip's central directory
                    // is written on dispose.
                    feed[packages[i] + ".zip"] = zip.ToArray();
                }
            }
        }

        private void start(String launch, String delay)
        {
            String work = Path.Combine(root, "work");
            String assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            Directory.CreateDirectory(Path.Combine(work, "assets", "ini"));
            Directory.CreateDirectory(Path.Combine(work, "assets", "img"));
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
            File.Copy(Path.Combine(assets, "config.xml"), Path.Combine(work, "assets", "config.xml"));
            File.Copy(Path.Combine(assets, "img", "splash.png"), Path.Combine(work, "assets", "img", "splash.png"));
            File.WriteAllText(Path.Combine(work, "assets", "ini", "settings.ini"),
                "app.name=SampleApp\nurl.update=" + url + "\nwindow.title=Test\nlaunch=" + launch + "\nupdate.delay=" + delay + "\n");

            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppLauncher.exe") + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = work;
            // MONO_IOMAP=all makes Mono tolerate Windows-style paths; XDG_CONFIG_HOME puts Mono's
            // application data folder under root, where appPath points; TMPDIR keeps temporary
            // files under root.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "appdata");
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
            launcher = Process.Start(info);
        }

        /// <summary>
        /// Polls every 200 ms up to seconds * 5 times, so 60 gives about a minute, then asserts
        /// once more so a condition met at the last moment still passes.
        /// </summary>
        private static void waitFor(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 5 && !done(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(done());
        }

        [Fact]
        public void InstallsEveryPackageInsideItsFolderAndLaunchesTheNewest()
        {
            // The list holds a ../ line, an empty line and lib-9.0, which is not published and
            // gets 404; lib-1.0 carries ../escape.txt.
            publish("app-1.0\n../outside\napp-2.0\nlib-1.0\n\nlib-9.0\n",
                "app-1.0", "run.sh", "app-2.0", "run.sh", "lib-1.0", "a.jar,b.jar,../escape.txt");

            // As asserted below, %APP% becomes the relative folder app-2.0, %% becomes one %, and
            // %SEMICOLONLIST_LIB% becomes each lib-1.0 file as lib-1.0/name followed by a
            // semicolon.
            start("sh %APP%/run.sh 100%% %APP% %SEMICOLONLIST_LIB%", "");

            waitFor(() => launcher.HasExited, 60);
            // Built from the files actually extracted, in GetFiles order, so the launcher must
            // list the same files in the same order.
            String libs = String.Concat(Directory.GetFiles(Path.Combine(appPath, "lib-1.0")).Select(f => "lib-1.0/" + Path.GetFileName(f) + ";"));
            // The first line, pwd, shows the app ran with appPath as its working directory.
            Assert.Equal(new[] { appPath, "app-2.0/run.sh", "100%", "app-2.0", libs }, File.ReadAllLines(Path.Combine(appPath, "ran.txt")));
            Assert.True(File.Exists(Path.Combine(appPath, "app-1.0", "run.sh")));
            Assert.False(File.Exists(Path.Combine(appPath, "escape.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "appdata", "outside")));
            Assert.False(Directory.Exists(Path.Combine(appPath, "lib-9.0")));

            String log = File.ReadAllText(Path.Combine(appPath, "logs", "launcher.log"));
            Assert.Contains("skipping invalid line ../outside", log);
            Assert.Contains("skipping zip entry ../escape.txt", log);
            Assert.Contains("Updater loop out", log);
        }

        [Fact]
        public void LaunchesWhatIsInstalledWhenADownloadFails()
        {
            // lib-1.0 is listed but not published, so its download fails with 404.
            publish("app-1.0\nlib-1.0\n", "app-1.0", "run.sh");

            start("sh %APP%/run.sh", "");

            waitFor(() => launcher.HasExited, 60);
            Assert.Equal(new[] { appPath, "app-1.0/run.sh" }, File.ReadAllLines(Path.Combine(appPath, "ran.txt")));
        }

        [Fact]
        public void ChecksForUpdatesWhileTheAppRuns()
        {
            publish("app-1.0\n", "app-1.0", "run.sh");
            // hold exists before the start, so the script blocks as soon as it runs and the app is
            // still running when the second publish is picked up.
            Directory.CreateDirectory(appPath);
            File.WriteAllText(Path.Combine(appPath, "hold"), "");

            // A delay of 0 gives no wait between update checks, since the value counts minutes.
            start("sh %APP%/run.sh", "0");

            waitFor(() => File.Exists(Path.Combine(appPath, "ran.txt")), 60);
            // Keeps app-1.0.zip from the first call and adds app-1.1.zip.
            publish("app-1.0\napp-1.1\n", "app-1.1", "data.txt");
            waitFor(() => File.Exists(Path.Combine(appPath, "app-1.1", "data.txt")), 30);
            Assert.False(launcher.HasExited);

            // Removing hold lets the script end, after which the launcher is expected to exit.
            File.Delete(Path.Combine(appPath, "hold"));
            waitFor(() => launcher.HasExited, 30);
        }

        public void Dispose()
        {
            if (launcher != null && !launcher.HasExited)
            {
                launcher.Kill();
            }
            // Closing the listener makes GetContext throw, ending the serving thread.
            server.Close();
            Directory.Delete(root, true);
        }
    }
}
