// Stand-in for Swish and the licence server: start-up, the control endpoints and the licence server that refuses.
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Swish;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var address = IPAddress.Parse(config["ListenAddress"]);
var hosts = config.GetSection("Hosts").Get<string[]>();
var httpsPort = config.GetValue<int>("HttpsPort");
var certs = new Certs(hosts, config["MerchantAlias"]);

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(address, config.GetValue<int>("ControlPort"));
    // This endpoint accepts any client certificate or none, unlike Swish, which requires the
    // merchant's client certificate.
    kestrel.Listen(address, httpsPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
    {
        ServerCertificate = certs.Server,
        ClientCertificateMode = ClientCertificateMode.AllowCertificate,
        ClientCertificateValidation = (_, _, _) => true
    }));
});

var app = builder.Build();
app.MapGet("/ca.pem", () => Results.Text(certs.CaPem, "application/x-pem-file"));
app.MapGet("/merchant-certificate", () => Results.File(certs.MerchantP12, "application/x-pkcs12", "merchant.p12"));
app.Map("/license/{**rest}", () => Results.Json(new { error = "licence refused" }, statusCode: 403));
new Api(TimeSpan.FromSeconds(config.GetValue<double>("PayDelaySeconds")), config["PayerAlias"], app.Logger).Map(app);
app.Start();
var proxy = new TcpListener(address, config.GetValue<int>("ProxyPort"));
proxy.Start();
certs.Write(Path.Combine(builder.Environment.ContentRootPath, config["OutDir"]));
_ = Proxy.RunAsync(proxy, httpsPort, hosts, app.Logger, app.Lifetime.ApplicationStopping);
app.WaitForShutdown();
