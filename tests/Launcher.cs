/*
 * Gives each test a fresh temp folder and a local HTTP server that answers every request, whatever
 * its path, with the same body and status. RemoteConfig and Form build the objects under test
 * against that folder and URL. Form fills MainForm's private fields by reflection and then runs
 * its load handler. Dispose stops the server and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using com.jalvetix.LauncherExecuter;

// Shared by the tests: a temporary launcher folder, remote settings served on 127.0.0.1,
// and a MainForm made without its constructor (which reads Application.StartupPath).
class Launcher : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly HttpListener listener = new HttpListener();
    public string Url;

    public Launcher(string remoteIni, int status = 200)
    {
        Directory.CreateDirectory(Folder);
        // Random.Next(20000) gives 0 to 19999, so the port lies between 20000 and 39999.
        int port = 20000 + new Random().Next(20000);
        Url = "http://127.0.0.1:" + port + "/remote.ini";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        byte[] body = Encoding.UTF8.GetBytes(remoteIni);
        new Thread(() =>
        {
            // Once Dispose closes the listener, GetContext throws, and the catch ends this
            // background loop quietly; until then requests are answered one at a time on this
            // thread.
            try
            {
                while (true)
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    response.StatusCode = status;
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public string File(string name) { return Path.Combine(Folder, name); }

    public RemoteConfig RemoteConfig() { return new RemoteConfig(Folder, Url); }

    public MainForm Form(string gameString)
    {
        // Allocates the form without running any constructor or field initializer, so the base
        // Form constructor is invoked on it next.
        MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
        typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(form, null);
        Call(form, "InitializeComponent");
        Set(form, "config", new Config(Folder));
        Set(form, "remoteConfig", RemoteConfig());
        Set(form, "gameString", gameString);
        // Runs last, so the load handler already sees the controls and the three injected fields.
        Call(form, "MainForm_Load", null, EventArgs.Empty);
        return form;
    }

    public static void Call(MainForm form, string method, params object[] args)
    {
        // A missing name makes GetMethod return null and fails here; exceptions from the invoked
        // method arrive wrapped in TargetInvocationException.
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    static void Set(object target, string field, object value)
    {
        // Always looks the field up on MainForm, whatever type target has.
        typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(Folder, true);
    }
}
