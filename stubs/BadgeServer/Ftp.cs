// Stand-in for the company's FTP server, through the FubarDev.FtpServer package: one user from the
// settings, files under DIR/ftp, explicit TLS on a self-signed certificate made at start.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.Authentication;
using FubarDev.FtpServer.FileSystem.DotNet;

namespace BadgeServer;

public static class Ftp
{
    public static void AddFtp(this IServiceCollection services, IConfiguration settings, string root)
    {
        Directory.CreateDirectory(root);
        services.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = root);
        services.Configure<FtpServerOptions>(opt =>
        {
            opt.ServerAddress = settings["Address"];
            opt.Port = settings.GetValue<int>("Port");
        });
        services.Configure<AuthTlsOptions>(opt => opt.ServerCertificate = CreateCertificate());
        services.AddFtpServer(builder => builder.UseDotNetFileSystem());
        services.AddSingleton<IMembershipProvider>(new SettingsMembershipProvider(settings["User"]!, settings["Password"]!));
        services.AddHostedService<FtpService>();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private sealed class SettingsMembershipProvider(string user, string password) : IMembershipProvider
    {
        public Task<MemberValidationResult> ValidateUserAsync(string username, string pass)
        {
            if (username != user || pass != password)
            {
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
            }

            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, username)], "ftp");
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser,
                new ClaimsPrincipal(identity)));
        }
    }

    private sealed class FtpService(IFtpServerHost host) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => host.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken) => host.StopAsync(cancellationToken);
    }
}
