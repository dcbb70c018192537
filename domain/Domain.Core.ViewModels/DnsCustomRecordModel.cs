namespace valdaRia.Domain.Core.ViewModels;

// The DNS records a custom sender domain must publish; verified when every record is.
public class DnsCustomRecordModel
{
    public string Domain { get; set; }
    public List<DnsRecordReader> DnsRecordReaders { get; set; } = new();
    public bool IsVerified => DnsRecordReaders.All(r => r.IsVerified);
}
