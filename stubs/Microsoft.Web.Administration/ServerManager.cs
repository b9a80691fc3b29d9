// Stand-in for the IIS configuration API (Microsoft.Web.Administration), which no package registry
// here serves. IIS itself is not rebuilt: a ServerManager holds no sites, and committing changes
// writes nothing. Only the members that IISBindingHelperNative calls are here.
namespace Microsoft.Web.Administration;

public enum SslFlags
{
    None = 0,
    Sni = 1
}

public class Binding
{
    public string Protocol { get; set; } = "http";
    public string BindingInformation { get; set; } = string.Empty;
    public byte[]? CertificateHash { get; set; }
    public string? CertificateStoreName { get; set; }
    public SslFlags SslFlags { get; set; }
}

public class BindingCollection : List<Binding>
{
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
    {
        var binding = new Binding
        {
            BindingInformation = bindingInformation,
            CertificateHash = certificateHash,
            CertificateStoreName = certificateStoreName
        };
        Add(binding);
        return binding;
    }
}

public class Site
{
    public string Name { get; set; } = string.Empty;
    public BindingCollection Bindings { get; } = new();
}

public class ServerManager : IDisposable
{
    public List<Site> Sites { get; } = new();

    public void CommitChanges()
    {
    }

    public void Dispose()
    {
    }
}
