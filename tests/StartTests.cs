/*
 * Checks the two settings sources. Config reads launcher.ini from the folder and falls back to
 * defaults when it is absent. RemoteConfig downloads the ini served by Launcher, saves it as
 * remote_launcher.ini and reads its section. The last two tests expect a file name leaving the
 * folder and a missing settings page to throw.
 */
using System;
using System.IO;
using System.Net;
using com.jalvetix.LauncherExecuter;
using Xunit;

public class StartTests
{
    /// <summary>
    /// The lower-case section name, CRLF endings, spaces around keys and values, mixed-case keys
    /// and non-ASCII title test that names match without regard to case and that values are
    /// trimmed.
    /// </summary>
    const string Settings = "[jalvetix]\r\n TITLE = Tést Launcher \r\nmenu_bar=false\r\nHeight=300\r\nwidth=400\r\n" +
        "login_url=http://127.0.0.1/login.html\r\nlauncher_file=game.exe\r\nconfig_file=game.cfg\r\nsafemode_file=safe.cfg\r\n";

    [Fact]
    public void ConfigReadsLauncherIniAndFallsBackToDefaults()
    {
        using (Launcher launcher = new Launcher(Settings))
        {
            Config defaults = new Config(launcher.Folder);
            // No launcher.ini exists yet, so these values are the defaults.
            Assert.Equal("https://download.example/xlauncher/real/launcher2.ini", defaults.IniUrl);
            Assert.Equal(Config.ERROR3, defaults.ErrorMessage3);
            Assert.Equal(Config.ERROR4, defaults.ErrorMessage4);

            // An ini_url in an earlier OTHER section must be ignored; only the JALVETIX section
            // counts, written here in upper case.
            File.WriteAllText(launcher.File("launcher.ini"),
                "[OTHER]\nini_url=http://wrong/\n[JALVETIX]\nini_url = " + launcher.Url + "\nerr_msg3=no settings\nerr_msg4=no game\n");
            Config config = new Config(launcher.Folder);
            Assert.Equal(launcher.Url, config.IniUrl);
            Assert.Equal("no settings", config.ErrorMessage3);
            Assert.Equal("no game", config.ErrorMessage4);
        }
    }

    [Fact]
    public void RemoteConfigDownloadsAndReadsTheSettings()
    {
        using (Launcher launcher = new Launcher(Settings))
        {
            RemoteConfig remote = launcher.RemoteConfig();
            // The file must match the served text exactly, CRLF endings and the accented character
            // included.
            Assert.Equal(Settings, File.ReadAllText(launcher.File("remote_launcher.ini")));
            Assert.Equal("Tést Launcher", remote.Title);
            Assert.False(remote.MenuBar);
            Assert.Equal(300, remote.Height);
            Assert.Equal(400, remote.Width);
            Assert.Equal("http://127.0.0.1/login.html", remote.LoginUrl);
            // GetFullPath resolves the returned names, which are expected to land inside the
            // folder.
            Assert.Equal(launcher.File("game.exe"), Path.GetFullPath(remote.LauncherFileName));
            Assert.Equal(launcher.File("game.cfg"), Path.GetFullPath(remote.baseConfigFileName));
            Assert.Equal(launcher.File("safe.cfg"), Path.GetFullPath(remote.safeConfigFileName));
        }
    }

    [Fact]
    public void RemoteConfigRefusesFilesOutsideTheFolder()
    {
        // A name that climbs to the parent folder must make construction throw ArgumentException.
        using (Launcher launcher = new Launcher(Settings.Replace("game.exe", "..\\outside.exe")))
        {
            Assert.Throws<ArgumentException>(() => launcher.RemoteConfig());
        }
    }

    [Fact]
    public void RemoteConfigThrowsWhenTheSettingsAreNotFound()
    {
        // The server answers 404 with an empty body, and the download's WebException is expected
        // to reach the caller.
        using (Launcher launcher = new Launcher("", 404))
        {
            Assert.Throws<WebException>(() => launcher.RemoteConfig());
        }
    }
}
