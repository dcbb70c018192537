namespace valdaRia.Core.Domain.ViewModels.RunningNumberSetting;

// Running number series of a company: one NumberConfig per document code.
public class RunningNumberSettingRequestModel
{
    public string CompanyCode { get; set; }
    public int RunningType { get; set; }
    public bool IsActive { get; set; }
    public List<NumberConfig> Configs { get; set; } = new List<NumberConfig>();
}
