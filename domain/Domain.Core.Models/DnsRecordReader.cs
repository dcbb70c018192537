using DnsClientX;

namespace valdaRia.Domain.Core.Models;

// One DNS record a custom sender domain must publish, with what was found.
public class DnsRecordReader
{
    public int No { get; set; }
    public string Domain { get; set; }
    public DnsRecordType Type { get; set; }
    public string FilterVerified { get; set; }
    public string Value { get; set; }
    public bool IsVerified { get; set; }
}
