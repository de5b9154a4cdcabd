// Stand-in for the game's web API server: an HTTP listener on 127.0.0.1 that takes the DAMAGE command
// and keeps health and death in the database stand-in.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Firebase.Database;

public static class GameApi
{
    /// <summary>Starts listening on a free port and returns the address of send_command.</summary>
    public static string Start()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true) Answer(listener.GetContext());
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + port + "/send_command";
    }

    // DAMAGE lowers servers/<server>/players/<team>/<key>/health by damage, sets dead at 0 or less, and
    // answers with the headers dead and playerName.
    static void Answer(HttpListenerContext context)
    {
        System.Collections.Specialized.NameValueCollection headers = context.Request.Headers;
        HttpListenerResponse response = context.Response;
        DatabaseReference player = FirebaseDatabase.DefaultInstance.RootReference.Child("servers").Child(headers["server"] ?? "")
            .Child("players").Child(headers["team"] ?? "").Child(headers["key"] ?? "");
        DataSnapshot record = player.GetValueAsync().Result;
        if (context.Request.Url.AbsolutePath != "/send_command" || headers["command"] != "DAMAGE" ||
            !double.TryParse(headers["damage"], NumberStyles.Float, CultureInfo.InvariantCulture, out double damage))
            response.StatusCode = 400;
        else if (record.Value == null)
            response.StatusCode = 404;
        else
        {
            double health = System.Convert.ToDouble(record.Child("health").Value) - damage;
            player.Child("health").SetValueAsync(health);
            if (health <= 0) player.Child("dead").SetValueAsync(true);
            response.AddHeader("dead", health <= 0 ? "true" : "false");
            response.AddHeader("playerName", record.Child("name").Value?.ToString());
        }
        response.Close();
    }
}
