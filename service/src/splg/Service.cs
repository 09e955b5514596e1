/*
 * Runs a single-threaded HTTP/1.0 server directly on a TcpListener. For each connection it reads
 * the request line, headers and body byte by byte. It routes GET /version and POST
 * /group/<release>, turns the JSON body into Falldaten, passes it to the grouper and builds the
 * JSON reply by string concatenation through the Kv helpers. One grouper instance serves every
 * request, and its release is set again before each Group call. The setters must be called before
 * Run, because Run reads hostname, port and backlog only once.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;

namespace splg;

public class Service
{
    /// <summary>
    /// Created and given its directories once in the constructor; only the release changes per
    /// request.
    /// </summary>
    private Grouper grouper;
    private string hostname = "127.0.0.1";
    private int port = 8080;
    /// <summary>
    /// Used as the listen backlog unless SetBacklog replaces it.
    /// </summary>
    private int backlog = (int) SocketOptionName.MaxConnections;
    
    public Service(string licfile, string defdir, string sldir)
    {
        grouper = Grouper.Create(licfile);
        grouper.SetDefdir(defdir);
        grouper.SetSldir(sldir);
    }

    public void SetHostname(string hostname)
    {
        this.hostname = hostname;
    }

    public void SetPort(int port)
    {
        this.port = port;
    }

    public void SetBacklog(int backlog)
    {
        this.backlog = backlog;
    }

    /// <summary>
    /// Never returns; connections are accepted and answered strictly one after another.
    /// </summary>
    public void Run()
    {
        IPEndPoint endpoint;
        try
        {
            // The hostname is first tried as an IP literal. If that throws FormatException, it is
            // resolved through DNS and the first returned address is used.
            endpoint = new(IPAddress.Parse(hostname), port);
        }
        catch (FormatException)
        {
            var entry = Dns.GetHostEntry(hostname);
            endpoint = new(entry.AddressList[0], port);
        }

        TcpListener listener = new TcpListener (endpoint);
        listener.Start(backlog);
        Console.Out.WriteLine("SPLG-Grouper REST-Service running on: " + endpoint);

        // Each connection carries exactly one request and is closed after the reply, so there is
        // no keep-alive.
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            NetworkStream strm = client.GetStream();
            // a client that sends nothing for 5 s is answered with 500, so the next one is served
            strm.ReadTimeout = 5000;
                
            try
            {
                // HTTP Request parsen
                string line = ReadLine(strm);
                // The request line is split on single spaces, e.g. "POST /group/R1 HTTP/1.0\r\n"
                // gives method "POST" and url "/group/R1". A line without a space makes
                // reqparts[1] throw, which the outer catch answers with 500.
                string[] reqparts = line.Split(" ");
                string method = reqparts[0];
                string url = reqparts[1];
            
                Dictionary<string, string> headers = new Dictionary<string, string>();
                line = ReadLine(strm);
                // ReadLine keeps the CRLF, so the blank line that ends the headers is exactly
                // "\r\n". If the stream ends first, ReadLine returns "" and the Substring below
                // throws, which leads to 500.
                while (line != "\r\n")
                {
                    // Drops the CRLF and assumes ": " after the name, e.g. "Content-Length: 12"
                    // gives key "content-length" and value "12". Names are lowercased, so lookups
                    // ignore case; a repeated header keeps its last value.
                    line = line.Substring(0, line.Length - 2);
                    int idx = line.IndexOf(':');
                    string key = line.Substring(0, idx).ToLower();
                    string val = line.Substring(idx + 2);
                    headers[key] = val;
                    line = ReadLine(strm);
                }
                string contents = "";
                if (headers.ContainsKey("content-length"))
                {
                    // Without a Content-Length header the body stays empty.
                    int length = int.Parse(headers["content-length"]);
                    contents = ReadContents(strm, length);
                }

                if (method == "GET")
                {
                    if (url == "/version")
                    {
                        SendResponse(strm, "{\"version\": \"" + Version.Get() + "\"}");
                    }
                    else
                    {
                        SendStatus(strm, 404);
                    }
                }
                else if (method == "POST")
                {
                    // The body is parsed for every POST before the path is checked, so a malformed
                    // body on any path gets 500 rather than 404.
                    JsonObject obj = new JsonParser(contents).ParseObject();
                    if (url.StartsWith("/group/"))
                    {
                        // The rest of the path is the release, e.g. "/group/R1" gives "R1".
                        string release = url.Substring("/group/".Length);
                        try
                        {
                            grouper.SetRelease(release);

                            Falldaten falldaten = new Falldaten();
                            falldaten.burnr = obj.GetString("burnr", "");
                            falldaten.plz = obj.GetString("plz", "");
                            falldaten.standort = obj.GetString("standort", "");
                            falldaten.wohnkanton = obj.GetString("wohnkanton", "");
                            if (obj.HasEntry("falltyp"))
                            {
                                // Expects three colon-separated parts, e.g. "a:b:c". A value with
                                // fewer parts throws here and the inner catch answers 400.
                                var parts = obj.GetString("falltyp", "::").Split(':');
                                falldaten.statistikfall = parts[0];
                                falldaten.behandlungsart = parts[1];
                                falldaten.tarifsystem = parts[2];
                            }
                            falldaten.fallid = obj.GetString("fallid", "");
                            falldaten.agey = obj.GetString("agey", "");
                            falldaten.aged = obj.GetString("aged", "");
                            falldaten.ssw = obj.GetString("ssw", "");
                            falldaten.ggw = obj.GetString("ggw", "");
                            falldaten.dmb = obj.GetString("dmb", "");
                            falldaten.freiwilligkeit = obj.GetString("freiwilligkeit", "");
                            falldaten.austritt = obj.GetString("austritt", "");
                            if (obj.HasEntry("diagnosen"))
                            {
                                foreach (var di in obj.GetList("diagnosen"))
                                {
                                    FalldatenDiagnose diag = new FalldatenDiagnose();
                                    var dio = di.AsObject();
                                    diag.code = dio.GetString("code", "");
                                    diag.zusatz = dio.GetString("zusatz", "");
                                    diag.seitigkeit = dio.GetString("seitigkeit", "");
                                    diag.rang = dio.GetInt("rang", 0);
                                    falldaten.diagnosen.Add(diag);
                                }
                            }
                            if (obj.HasEntry("behandlungen"))
                            {
                                foreach (var be in obj.GetList("behandlungen"))
                                {
                                    FalldatenBehandlung beh = new FalldatenBehandlung();
                                    var beo = be.AsObject();
                                    beh.code = beo.GetString("code", "");
                                    beh.seitigkeit = beo.GetString("seitigkeit", "");
                                    beh.ambExt = beo.GetString("ambext", "");
                                    beh.beginn = beo.GetString("beginn", "");
                                    beh.rang = beo.GetInt("rang", 0);
                                    if (beo.HasEntry("operateure"))
                                    {
                                        // The list is created only when the key is present.
                                        // Entries without "gln" are skipped, and funktion and
                                        // zulassung default to "1".
                                        beh.operateure = new List<FalldatenOperateur>();
                                        foreach (var op in beo.GetList("operateure"))
                                        {
                                            var opo = op.AsObject();
                                            if (opo.HasEntry("gln"))
                                            {
                                                FalldatenOperateur ope = new FalldatenOperateur();
                                                ope.gln = opo.GetString("gln", "");
                                                ope.funktion = opo.GetString("funktion", "1");
                                                ope.zulassung = opo.GetString("zulassung", "1");
                                                beh.operateure.Add(ope);
                                            }
                                        }
                                    }
                                    falldaten.behandlungen.Add(beh);
                                }
                            }
                            if (obj.HasEntry("bewegungen"))
                            {
                                foreach (var bw in obj.GetList("bewegungen"))
                                {
                                    FalldatenPatientenbewegung bew = new FalldatenPatientenbewegung();
                                    var bwo = bw.AsObject();
                                    bew.beginn = bwo.GetString("beginn", "");
                                    bew.ende = bwo.GetString("ende", "");
                                    bew.art = bwo.GetString("art", "");
                                    bew.burnr = bwo.GetString("burnr", "");
                                    falldaten.bewegungen.Add(bew);
                                }
                            }

                            Result result = grouper.Group(falldaten);
                            // String and list values go through Escape; numbers are written
                            // unquoted.
                            string resp = "{" + Kv("splg", result.splg) + ", " + 
                                                Kv("quer", result.quer) + ", " + 
                                                Kv("mfzs", result.mfzs) + ", " + 
                                                Kv("mfzo", result.mfzo) + ", " + 
                                                KvPts("points", result.points) + ", " +
                                                Kv("lactrl", result.lactrl) + ", " +
                                                Kv("lactrlcodes", result.lactrlcodes) + ", " +
                                                Kv("notes", result.notes) + ", " +
                                                Kv("errorcode", result.GetErrorCode()) + ", " +
                                                "\"configuration\": {" + 
                                                    Kv("defversion", result.defversion) + ", " + 
                                                    Kv("spitallisten", result.spitallisten) +
                                                "}}";
                            SendResponse(strm, resp);
                        }
                        catch (Exception e)
                        {
                            Console.Out.WriteLine(e);
                            // The exception is logged to stdout. A message starting with "License"
                            // maps to 403; every other grouper or input failure maps to 400.
                            if (e.Message.StartsWith("License"))
                            {
                                SendStatus(strm, 403);
                            }
                            else
                            {
                                SendStatus(strm, 400);
                            }
                        }
                    }
                    else
                    {
                        SendStatus(strm, 404);
                    }
                }
            }
            catch (Exception)
            {
                // Any other failure, including the 5 s read timeout, gets 500. If even that write
                // fails, the error is dropped so the loop keeps serving.
                try
                {
                    SendStatus(strm, 500);
                }
                catch (IOException)
                {
                    // the client is gone
                }
            }

            strm.Close();
        }
    }

    /// <summary>
    /// Wraps the result in a status/text envelope. Content-Length counts UTF-8 bytes rather than
    /// characters, so "ü" counts as 2.
    /// </summary>
    private void SendResponse(NetworkStream strm, string contents)
    {
        string body = "{\"status\": 200, \"text\": \"OK\", \"result\": " + contents + "}";
        var buffer = Encoding.UTF8.GetBytes(body);

        WriteLine(strm, "HTTP/1.0 200 OK");
        WriteLine (strm, "Content-Type: application/json");
        WriteLine(strm, "Content-Length: " + buffer.Length);
        WriteLine(strm, "");

        strm.Write(buffer);
    }

    /// <summary>
    /// Maps a code to its reason phrase; any code not listed is sent as 500.
    /// </summary>
    private void SendStatus(NetworkStream strm, int status)
    {
        switch (status)
        {
        case 200: SendStatus(strm, 200, "OK"); break;
        case 400: SendStatus(strm, 400, "Bad Request"); break;
        case 403: SendStatus(strm, 403, "Forbidden"); break;
        case 404: SendStatus(strm, 404, "Not Found"); break;
        default: SendStatus(strm, 500, "Internal Server Error"); break;
        }
    }

    /// <summary>
    /// Sends no Content-Type or Content-Length, so the end of this JSON body is marked only by the
    /// connection closing.
    /// </summary>
    private void SendStatus(NetworkStream strm, int status, string msg)
    {
        WriteLine(strm, "HTTP/1.0 " + status + " " + msg);
        WriteLine(strm, "");
        WriteLine(strm, "{\"status\": " + status + ", \"text\": \"" + msg + "\"}");
    }

    /// <summary>
    /// Returns one line including its CRLF terminator. A bare LF does not end a line, because only
    /// an LF directly after a CR sets the break. At end of stream it returns whatever was read,
    /// which may be "".
    /// </summary>
    private string ReadLine(NetworkStream strm)
    {
        MemoryStream mstrm = new MemoryStream();
        // Reads one byte at a time, so nothing past the line is consumed and the body stays in the
        // stream for ReadContents.
        int ch = strm.ReadByte();
        bool previousCR = false;
        while (ch != -1)
        {
            mstrm.WriteByte((byte) ch);
            if (ch == 13)
            {
                previousCR = true;
            }
            else if (ch == 10 && previousCR)
            {
                break;
            }
            else
            {
                previousCR = false;
            }
            ch = strm.ReadByte();
        }
        return Encoding.UTF8.GetString(mstrm.ToArray());
    }

    /// <summary>
    /// Reads up to length bytes and stops early at end of stream. The bytes are decoded only after
    /// all are collected, so multibyte UTF-8 characters are never split.
    /// </summary>
    private string ReadContents(NetworkStream strm, int length)
    {
        MemoryStream strmo = new MemoryStream();
        for (int i = 0; i < length; i++)
        {
            int ch = strm.ReadByte();
            if (ch == -1)
            {
                break;
            }
            strmo.WriteByte((byte) ch);
        }
        return Encoding.UTF8.GetString(strmo.ToArray());
    }

    private void WriteLine(NetworkStream strm, string line)
    {
        // Every line, including the empty separator line, gets a CRLF terminator.
        line = line + "\r\n";
        strm.Write(Encoding.UTF8.GetBytes(line));
    }

    private string Kv(string key, int value)
    {
        return "\"" + key + "\": " + value;
    }

    private string Kv(string key, double value)
    {
        // Always writes at least one decimal with a dot, whatever the locale. For example, 3
        // becomes "3.0", and 2.26 is rounded to "2.3".
        return "\"" + key + "\": " + value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private string Kv(string key, string value)
    {
        return "\"" + key + "\": \"" + Escape(value) + "\"";
    }
    
    private string Kv(string key, SortedSet<string> value)
    {
        // Copying the set keeps its sorted order in the output array.
        return Kv(key, new List<string>(value));
    }
    
    private string KvPts(string key, List<MFZOPoints> value)
    {
        List<string> ret = new List<string>();
        foreach (MFZOPoints pts in value)
        {
            // Each entry becomes an object whose "splg" key is filled from the lg field.
            ret.Add("{" + Kv("gln", pts.gln) + ", " + Kv("splg", pts.lg) + ", " + Kv("points", pts.points) + "}");
        }
        return "\"" + key + "\": [" + string.Join(", ", ret) + "]";
    }

    /// <summary>
    /// Renders a JSON array of strings, so an empty list gives "key": []. The last element is
    /// written separately so that no trailing comma appears.
    /// </summary>
    private string Kv(string key, List<string> value)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("\"").Append(key).Append("\": [");
        if (value.Count > 0)
        {
            for (int i = 0; i < value.Count - 1; i++)
            {
                string e = value[i];
                sb.Append("\"").Append(Escape(e)).Append("\", ");
            }
            sb.Append("\"").Append(Escape(value[value.Count - 1])).Append("\"");
        }
        sb.Append("]");
        return sb.ToString();
    }

    private string Escape(string value)
    {
        // Escapes only backslashes and double quotes, backslashes first so the added ones are not
        // doubled again. A null value returns null, which concatenates as an empty string.
        return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
