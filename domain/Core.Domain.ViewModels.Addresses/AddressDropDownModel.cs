namespace valdaRia.Core.Domain.ViewModels.Addresses;

// An address drop-down item (province, district, sub-district or postcode).
public class AddressDropDownModel
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string NameEn { get; set; }
}
