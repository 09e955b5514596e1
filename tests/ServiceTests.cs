/*
 * Starts one HTTP Service on a free loopback port in a background thread, shared by every
 * ServiceTests test through an xUnit class fixture, and checks the status codes it answers with.
 * The fixture polls /version until the listener responds. The tests cover the version reply, the
 * licence refusal on grouping, unknown paths, bad releases, a truncated body, and clients that
 * stay silent or reset the connection.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace splg.Tests;

/// <summary>
/// One service, started as the program starts it, with the stand-in licence and the shipped data.
/// </summary>
public class ServiceFixture
{
    public readonly HttpClient client;

    public ServiceFixture()
    {
        // Port 0 makes the OS choose a free port. The listener is stopped right away so Service
        // can bind that port, though another process could take it in between.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint) free.LocalEndpoint).Port;
        free.Stop();

        Service service = new Service(Paths.Of("stubs/license.txt"), Paths.Of("data/definitions"), Paths.Of("data/spitallisten"));
        service.SetPort(port);
        // The fixture never stops Run, and a background thread does not keep the test process
        // alive.
        new Thread(service.Run) { IsBackground = true }.Start();

        client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
        // Up to 51 attempts 100 ms apart, about 5 s. Once i reaches 50 the filter stops matching,
        // and the connection error leaves the constructor.
        for (int i = 0; ; i++)
        {
            try
            {
                client.GetAsync("/version").Wait();
                return;
            }
            catch (AggregateException) when (i < 50)
            {
                Thread.Sleep(100);
            }
        }
    }
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// A well-formed case for hospital 12345 in ZH, so any error status comes from the path, the
    /// release or the licence.
    /// </summary>
    private const string Fall = "{\"burnr\": \"12345\", \"plz\": \"8000\", \"wohnkanton\": \"ZH\", \"falltyp\": \"1:1:1\", \"agey\": \"60\", " +
                                "\"diagnosen\": [{\"code\": \"I2100\", \"rang\": 1}], " +
                                "\"behandlungen\": [{\"code\": \"361011\", \"beginn\": \"20230801\", \"operateure\": [{\"gln\": \"7601000000000\"}]}]}";

    private readonly HttpClient client;

    public ServiceTests(ServiceFixture fixture)
    {
        client = fixture.client;
    }

    private HttpStatusCode Post(string url, string body)
    {
        // Only the status code is returned; the body is not read.
        return client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode;
    }

    [Fact]
    public void VersionAnswersWithTheVersion()
    {
        HttpResponseMessage resp = client.GetAsync("/version").Result;
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Contains("\"version\": \"" + Version.Get() + "\"", resp.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void GroupEndsInTheLicenceRefusal()
    {
        // With the shipped data, the request gets as far as the licence check, which answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, Post("/group/A_2023", Fall));
    }

    [Fact]
    public void UnknownPathsAnswerNotFound()
    {
        Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/group/A_2023").Result.StatusCode);
        // Routing also checks the method: GET on /group and POST on /version are both 404.
        Assert.Equal(HttpStatusCode.NotFound, Post("/version", Fall));
    }

    [Fact]
    public void ReleasesWithoutDefinitionOrAreaAnswerBadRequest()
    {
        // A year without a definition and an unknown area letter both give 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, Post("/group/A_2031", Fall));
        Assert.Equal(HttpStatusCode.BadRequest, Post("/group/X_2023", Fall));
    }

    [Fact]
    public void MalformedBodyAnswersServerError()
    {
        // A truncated body gives 500, not 400.
        Assert.Equal(HttpStatusCode.InternalServerError, Post("/group/A_2023", "{\"burnr\": "));
    }

    [Fact]
    public void SilentAndResetClientsLeaveTheServiceAnswering()
    {
        // An open connection that sends nothing must not block other requests. The 30 s limit
        // fails the test instead of letting it hang.
        using (TcpClient silent = new TcpClient(client.BaseAddress.Host, client.BaseAddress.Port))
        {
            Assert.True(client.GetAsync("/version").Wait(TimeSpan.FromSeconds(30)));
        }

        TcpClient reset = new TcpClient(client.BaseAddress.Host, client.BaseAddress.Port);
        reset.GetStream().Write(Encoding.ASCII.GetBytes("GET /ver"));
        // Linger on with a zero timeout makes Close send a TCP reset after a partial request line.
        // The next request must still get 200.
        reset.LingerState = new LingerOption(true, 0);
        reset.Close();
        Assert.Equal(HttpStatusCode.OK, client.GetAsync("/version").Result.StatusCode);
    }
}
