/*
 * A key-value setting row whose key is assigned in code rather than generated by the database, so
 * each ConfigType value addresses exactly one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// One configuration value per ConfigType; ConfigurationId = (int)ConfigType.
public class Configuration
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ConfigurationId { get; set; }
    public string Value { get; set; }
    public string Description { get; set; }
}
