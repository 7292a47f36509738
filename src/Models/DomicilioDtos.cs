/*
 * Plain request and response shapes with no logic of their own. There are request classes for
 * sending and checking a code tied to an email, saving or deleting an address, updating a phone
 * and name, and submitting an order. An address result adds a zone name and a delivery fee.
 * DomicilioSubmitOrderRequest extends DomicilioSaveAddressRequest, so an order carries every
 * address field along with its items.
 */
namespace QRmenuService.Models;

public class DomicilioSendCodeRequest
{
    public string? Email { get; set; }
}

public class DomicilioVerifyCodeRequest
{
    public string? Email { get; set; }
    public string? Code { get; set; }
}

public class DomicilioSaveAddressRequest
{
    public string? Token { get; set; }
    public string? Email { get; set; }
    public int AddressId { get; set; }
    public int ZoneId { get; set; }
    public string? PostCode { get; set; }
    public string? StreetName { get; set; }
    public string? StreetNo { get; set; }
    public string? AddressText { get; set; }
    public string? AddressRemark { get; set; }
}

/// <summary>
/// OrderType defaults to an empty string and Items to an empty list, so an object built without
/// them holds empty values rather than null.
/// </summary>
public class DomicilioSubmitOrderRequest : DomicilioSaveAddressRequest
{
    public string? Phone { get; set; }
    public string? CustomerName { get; set; }
    public string OrderType { get; set; } = "";
    public List<PendingItemDto> Items { get; set; } = new();
}

public class DomicilioDeleteAddressRequest
{
    public string? Token { get; set; }
    public string? Email { get; set; }
    public int AddressId { get; set; }
}

public class DomicilioUpdatePhoneRequest
{
    public string? Token { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? CustomerName { get; set; }
}

public class DomicilioAddressDto
{
    public int AddressId { get; set; }
    public int ZoneId { get; set; }
    public string ZoneName { get; set; } = "";
    public string PostCode { get; set; } = "";
    public string StreetName { get; set; } = "";
    public string StreetNo { get; set; } = "";
    public string AddressText { get; set; } = "";
    public string Remark { get; set; } = "";
    public decimal DeliveryFee { get; set; }
}
