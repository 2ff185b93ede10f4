/*
 * Drives MainForm as its browser would, by calling the private navigation handler directly. One
 * test expects the finishWeb URL to patch the server lines of the named config file and to start
 * the launcher_file script with the game string. The other expects pages off the login_url host to
 * be refused scripting and the finishWeb command.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using com.jalvetix.LauncherExecuter;
using Xunit;

public class GameStartTests
{
    const string GameString = "H1=MTAuMC4wLjU=&H2=NzAwMQ=="; // 10.0.0.5, 7001
    const string Settings = "[JALVETIX]\nlauncher_file=game.sh\nconfig_file=game.cfg\nsafemode_file=safe.cfg\n";
    const string ConfigText = "name = test\nchannelserverip = 0.0.0.0\nchannelserverport = 1\nlast = line\n";

    /// <summary>
    /// Runs once for each config file the settings name, and writes only that file, so either one
    /// alone is expected to be patched.
    /// </summary>
    [Theory]
    [InlineData("game.cfg")]
    [InlineData("safe.cfg")]
    public void FinishWebWritesTheServerIntoTheConfigAndStartsTheGame(string configFile)
    {
        using (Launcher launcher = new Launcher(Settings))
        {
            string recorded = WriteGame(launcher);
            File.WriteAllText(launcher.File(configFile), ConfigText);
            MainForm form = launcher.Form(GameString);

            Assert.True(Navigate(form, "xlauncher:launcher:finishWeb").Cancel);
            Assert.Equal(new[] { "name = test", "channelserverip = 10.0.0.5", "channelserverport = 7001", "last = line" },
                File.ReadAllLines(launcher.File(configFile)));
            // The script writes args.txt on its own schedule, so this polls up to 100 times at 50
            // ms, about five seconds, before reading it.
            for (int i = 0; i < 100 && !(File.Exists(recorded) && new FileInfo(recorded).Length > 0); i++) Thread.Sleep(50);
            Assert.Equal(GameString + "\n", File.ReadAllText(recorded));
        }
    }

    [Fact]
    public void PagesOfOtherSitesCannotDriveTheLauncher()
    {
        using (Launcher launcher = new Launcher(Settings + "login_url=https://login.example/index.html\n"))
        {
            WriteGame(launcher);
            File.WriteAllText(launcher.File("game.cfg"), ConfigText);
            MainForm form = launcher.Form(GameString);
            WebBrowser browser = (WebBrowser)form.Controls[0];

            Assert.False(Navigate(form, "http://other.example/page.html").Cancel);
            Assert.Null(browser.ObjectForScripting);
            // With the page refused, finishWeb is still cancelled but must leave the config text
            // untouched.
            Assert.True(Navigate(form, "xlauncher:launcher:finishWeb").Cancel);
            Assert.Equal(ConfigText, File.ReadAllText(launcher.File("game.cfg")));

            // This URL differs from login_url in host case and in path, yet must restore
            // scripting, so the check is expected to compare hosts without regard to case.
            Navigate(form, "https://LOGIN.example/next.html");
            Assert.Same(form, browser.ObjectForScripting);
        }
    }

    // game.sh records the arguments it is started with in args.txt
    static string WriteGame(Launcher launcher)
    {
        string recorded = launcher.File("args.txt");
        File.WriteAllText(launcher.File("game.sh"), "#!/bin/sh\necho \"$@\" > " + recorded + "\n");
        // Mono takes a Unix mode in the attributes' high bits: rwxr-xr-x
        File.SetAttributes(launcher.File("game.sh"), (FileAttributes)unchecked((int)0x80000000 | (0x1ED << 16)));
        return recorded;
    }

    static WebBrowserNavigatingEventArgs Navigate(MainForm form, string url)
    {
        WebBrowserNavigatingEventArgs e = new WebBrowserNavigatingEventArgs(new System.Uri(url), null);
        // No page loads; the handler runs with a null sender, and the returned args expose Cancel
        // to the caller.
        Launcher.Call(form, "WebBrowserNavigating", null, e);
        return e;
    }
}
