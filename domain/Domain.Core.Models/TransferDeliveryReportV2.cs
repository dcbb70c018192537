using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// One document of the V2 transfer (RD submission) report: the same row as the V1 grid's.
[Keyless]
public class TransferDeliveryReportV2 : TransferDeliveryReport
{
}
