/*
 * Data shapes shared by the order code. Immutable positional records cover users, zones, desks,
 * categories, products, combo groups and options, condiments and allergens. Mutable classes cover
 * a cart line, a pending item, an order submission and a login. ComboOptionDto nests a whole
 * ProductDto. PendingItemDto is the item type that SubmitOrderRequest, DomicilioSubmitOrderRequest
 * and QrCartAddRequest all carry.
 */
namespace QRmenuService.Models;

public record UserDto(int UserId, string LoginName, string FullName);

public record ZoneDto(int ZonaId, string ZonaName, int PriceLevel);

/// <summary>
/// OpenTime is text rather than a DateTime, and CurrentHoldId is the only nullable id here.
/// </summary>
public record DeskDto(int DeskId, int ZonaId, string DeskNo, int Status, int? CurrentHoldId, decimal CurrentTotal, string OpenTime, string ZonaName);

public record CategoryDto(int CategoryId, string CategoryName);

/// <summary>
/// The image travels as Base64 text inside the record and the allergens as one AllergenCodes
/// string, so every ProductDto copy carries its full image data.
/// </summary>
public record ProductDto(int ProductId, string UserCode, string ProductName, string ProductName2, decimal Price, decimal Tax, int CategoryId, string Printer, bool RequireRemark, bool IsCombo, string ImageBase64, decimal SentQty, string CondimentCategory, string AllergenCodes, string Remark);

public record ComboGroupDto(int Id, int ComboProductId, string GroupName, int MinSelect, int MaxSelect, int SortNo);

public record ComboOptionDto(int Id, int ComboGroupId, ProductDto Product, decimal ExtraPrice, int SortNo);

public record CondimentDto(int ItemId, int CategoryId, string CategoryName, string Name, decimal Amount);

public record AllergenDto(int AllergenId, string AllergenName, string Icon);

public class CartLineDto
{
    public int HoldDetailId { get; set; }
    public int HoldId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductName2 { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal TaxRate { get; set; }
    public bool Sent { get; set; }
    public string CondimentText { get; set; } = "";
    public string ItemRemark { get; set; } = "";
    public string Camarero { get; set; } = "";
    public string OrderTimeText { get; set; } = "";
    public string ImageBase64 { get; set; } = "";
}

/// <summary>
/// Combo lines are tied together only through the string ids ComboLocalId and ComboParentLocalId;
/// nothing in this class checks that a parent id matches an existing main line.
/// </summary>
public class PendingItemDto
{
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductName2 { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Tax { get; set; }
    public string? Printer { get; set; }
    public string? CondimentText { get; set; }
    public decimal CondimentAmount { get; set; }
    public bool IsComboMain { get; set; }
    public string? ComboLocalId { get; set; }
    public string? ComboParentLocalId { get; set; }
    public string? ComboGroupName { get; set; }
    public decimal ComboExtraPrice { get; set; }
}

public class SubmitOrderRequest
{
    public int DeskId { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public List<PendingItemDto> Items { get; set; } = new();
}

public class LoginRequest
{
    public string LoginName { get; set; } = "";
    public string Password { get; set; } = "";
}
