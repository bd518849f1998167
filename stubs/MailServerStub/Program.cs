// MailServerStub: a STAND-IN for the DNS and mail servers that these machines cannot reach.
// It is not part of the product. The 001 demo, its tests and 002's EmailEngine test talk to it.
//   DNS  on 127.0.0.1:10053 (UDP and TCP): the records in zone.txt (a master file); NXDOMAIN for names it lacks.
//   SMTP on 127.0.0.1:25: RCPT TO gets 250 only for the mailboxes in mailboxes.txt, 550 for others;
//        each accepted message is saved as a .eml file in $MAILSTUB_OUT (default /tmp/mailstub-out).
// Start it with `dotnet run --project stubs/MailServerStub` (as root: port 25); Ctrl+C stops it.
using System.Buffers;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

var dir = AppContext.BaseDirectory;
var zone = Zone.ParseMasterFile(DomainName.Root, Path.Combine(dir, "zone.txt"));
var mailboxes = new HashSet<string>(File.ReadAllLines(Path.Combine(dir, "mailboxes.txt"))
    .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')), StringComparer.OrdinalIgnoreCase);
var outDir = Environment.GetEnvironmentVariable("MAILSTUB_OUT") ?? "/tmp/mailstub-out";
Directory.CreateDirectory(outDir);

var dns = new DnsServer(new UdpServerTransport(new IPEndPoint(IPAddress.Loopback, 10053)),
    new TcpServerTransport(new IPEndPoint(IPAddress.Loopback, 10053)));
dns.QueryReceived += (_, e) =>
{
    var query = (DnsMessage)e.Query;
    var response = query.CreateResponseInstance();
    foreach (var q in query.Questions)
    {
        var named = zone.Where(r => r.Name.Equals(q.Name)).ToList();
        if (named.Count == 0)
            response.ReturnCode = ReturnCode.NxDomain;
        response.AnswerRecords.AddRange(named.Where(r => r.RecordType == q.RecordType));
    }
    response.IsAuthoritiveAnswer = true;
    e.Response = response;
    return Task.CompletedTask;
};
dns.Start();

var options = new SmtpServerOptionsBuilder().ServerName("mailserverstub.localhost")
    .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, 25))).Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new ListedMailboxes(mailboxes));
services.Add(new EmlStore(outDir));
var smtp = new SmtpServer.SmtpServer(options, services);
var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
Console.WriteLine($"MailServerStub: DNS 127.0.0.1:10053, SMTP 127.0.0.1:25, {mailboxes.Count} mailboxes, mail to {outDir}");
await smtp.StartAsync(stop.Token);
dns.Stop();

/// <summary>RCPT TO: 250 for listed mailboxes, 550 (mailbox unavailable) for the rest.</summary>
class ListedMailboxes(HashSet<string> mailboxes) : IMailboxFilter
{
    public Task<bool> CanAcceptFromAsync(ISessionContext context, IMailbox from, int size, CancellationToken token) => Task.FromResult(true);

    public Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken token) =>
        Task.FromResult(mailboxes.Contains(to.User + "@" + to.Host));
}

/// <summary>Saves each accepted message as a .eml file.</summary>
class EmlStore(string outDir) : IMessageStore
{
    public async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken token)
    {
        var path = Path.Combine(outDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), token);
        return SmtpResponse.Ok;
    }
}
