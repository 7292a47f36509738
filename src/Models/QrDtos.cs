/*
 * Data shapes for the QR menu: one large configuration object, a desk with its link, a stored cart
 * line, and small requests. The requests add, change and delete cart lines, open a table, and
 * submit an order. Every cart request names both DeskId and HoldId. QrCartAddRequest carries
 * PendingItemDto items, the same type the other order requests use. A stored line comes back as
 * QrCartLineDto with its own subtotal, tax and total.
 */
namespace QRmenuService.Models;

/// <summary>
/// Each image field has a matching Base64 field: BgImage and BgImageBase64, and Carousel1 to
/// Carousel6 with theirs. One object can therefore carry either names or image data, while
/// QrBgImageBase64 has no name field of its own.
/// </summary>
public class QrConfigDto
{
    public int Id { get; set; }
    public string BgImage { get; set; } = "";
    public string Carousel1 { get; set; } = "";
    public string Carousel2 { get; set; } = "";
    public string Carousel3 { get; set; } = "";
    public string Carousel4 { get; set; } = "";
    public string Carousel5 { get; set; } = "";
    public string Carousel6 { get; set; } = "";
    public string BgImageBase64 { get; set; } = "";
    public string Carousel1Base64 { get; set; } = "";
    public string Carousel2Base64 { get; set; } = "";
    public string Carousel3Base64 { get; set; } = "";
    public string Carousel4Base64 { get; set; } = "";
    public string Carousel5Base64 { get; set; } = "";
    public string Carousel6Base64 { get; set; } = "";
    public string QrBgImageBase64 { get; set; } = "";
    public string NoticeTitle { get; set; } = "";
    public string NoticeText { get; set; } = "";
    public string ShopIntro { get; set; } = "";
    public string ReceiveEmail { get; set; } = "";
    public string CloudUrl { get; set; } = "";
    public string QrRemark { get; set; } = "";
    public string MenuImageSize { get; set; } = "";
    public string DefaultLang { get; set; } = "";
    public string ThemeColor { get; set; } = "";
    public bool AllowOrder { get; set; }
    public bool AllowSelfOpenTable { get; set; }
    public string OpenTablePassword { get; set; } = "";
    public bool ShowZeroPrice { get; set; }
    public bool ShowProductName2 { get; set; }
    public bool AutoSendKitchen { get; set; }
    /// <summary>
    /// ReceiveTimeJson stays a raw JSON string; nothing in this class parses or checks it.
    /// </summary>
    public string ReceiveTimeJson { get; set; } = "";
    public int DomicilioDeliveryWaitMinutes { get; set; }
    public int DomicilioPickupWaitMinutes { get; set; }
    public bool DomicilioOrderEnabled { get; set; }
    /// <summary>
    /// The mail server fields, password included, belong to this same object, so any code that
    /// passes a whole QrConfigDto passes them as well.
    /// </summary>
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string SmtpFromName { get; set; } = "";
    public bool SmtpEnableSsl { get; set; }
}

public class QrDeskDto
{
    public int DeskId { get; set; }
    public int ZonaId { get; set; }
    public string ZonaName { get; set; } = "";
    public string DeskNo { get; set; } = "";
    public string QrUrl { get; set; } = "";
    public bool IsVirtual { get; set; }
}

/// <summary>
/// LineSubtotal, LineTax and LineTotal are stored side by side and nothing here keeps them
/// consistent. A line can point at a parent through ComboParentCartID or ComboParentDetailID, both
/// of which are nullable.
/// </summary>
public class QrCartLineDto
{
    public int CartId { get; set; }
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductName2 { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineSubtotal { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
    public string ItemRemark { get; set; } = "";
    public string CondimentText { get; set; } = "";
    public bool IsComboMain { get; set; }
    public int? ComboParentCartID { get; set; }
    public int? ComboParentDetailID { get; set; }
    public string ComboGroupName { get; set; } = "";
    public decimal ComboExtraPrice { get; set; }
    public string CartGroupID { get; set; } = "";
    public int LineType { get; set; }
    public int DisplayOrder { get; set; }
    public string ClientKey { get; set; } = "";
    public string ImageBase64 { get; set; } = "";
    public string AllergenCodes { get; set; } = "";
}

public class QrCartAddRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public string? ClientKey { get; set; }
    public List<PendingItemDto> Items { get; set; } = new();
}

public class QrCartUpdateQtyRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public int CartId { get; set; }
    public decimal Qty { get; set; }
}

public class QrCartUpdateRemarkRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public int CartId { get; set; }
    public string? ItemRemark { get; set; }
}

public class QrCartDeleteRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public int CartId { get; set; }
}

public class QrOpenTableRequest
{
    public int DeskId { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Unlike the other submit requests, this one has no item list, only the desk and hold ids.
/// </summary>
public class QrSubmitOrderRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
}
