using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// What the window tests share: the real MainForm (Opt.QuietUi) under Xvfb against the server
// stand-in, controls found by their Name, private state read by reflection.
public abstract class WindowTest
{
    private protected ServerStandIn srv;
    private protected MainForm f;

    protected static void Pump() { for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); } }

    protected static void Until(Func<bool> ok, string what, int sec = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(sec);
        while (!ok())
        {
            if (DateTime.Now > end) throw new Exception("не дождались: " + what + "\n" + string.Join("\n", Log.Tail(25)));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected T Get<T>(string name) where T : Control { return f.Controls.Find(name, true).OfType<T>().First(); }
    protected T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
    protected object Call(string name) { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(f, null); }

    protected void Click(string name) { Click(Get<Control>(name)); }
    protected static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        Pump();
    }

    // A verified e-mail account made through the program's own Api, as another computer would: its device token.
    protected string Account(string email)
    {
        var body = new Dictionary<string, object> { { "email", email }, { "password", "password1" }, { "password2", "password1" }, { "consent", true } };
        Assert.Equal(200, Api.Req("POST", "/api/app/register", body, null, 5000).Code);
        HttpRes r = Api.Req("POST", "/api/app/email/verify", new Dictionary<string, object> { { "email", email }, { "code", srv.Code(email) } }, null, 5000);
        return Json.Str(r.Json, "device_token");
    }

    // Signed in on this computer with the token of a fresh account, paid for the given days.
    protected void SignedIn(string email, double days)
    {
        string tok = Account(email);
        srv.Test("paid", new Dictionary<string, object> { { "user", email }, { "days", days } });
        Store.SaveToken(tok);
    }
}
