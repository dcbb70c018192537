/*
 * Entity for one line of a document. It has its own generated key and a composite foreign key,
 * ETaxNo plus DocumentNo, to JobTaskDetail.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// One line of a document, numbered by Sequence from 1.
public class JobTaskDetailItem
{
    [Key]
    public long JobTaskDetailItemId { get; set; }
    public string ETaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public int Sequence { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string Description { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitName { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Discount { get; set; }
    public decimal? VatRate { get; set; }
    public decimal? VatAmount { get; set; }
    public decimal? Total { get; set; }

    /// <summary>
    /// The comma-joined names form the composite key in the order of JobTaskDetail's primary key,
    /// EtaxNo then DocumentNo. Reversing them would pair the columns wrongly.
    /// </summary>
    [ForeignKey(nameof(ETaxNo) + "," + nameof(DocumentNo))]
    public JobTaskDetail JobTaskDetail { get; set; }
}
