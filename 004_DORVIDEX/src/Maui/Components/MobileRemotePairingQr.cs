using QRCoder;

namespace DORVIDEX.Maui.Components;

/// <summary>Renders the pairing payload as a PNG QR code in a data URI for the img element.</summary>
public static class MobileRemotePairingQr
{
    public static string CreateDataUri(string payload)
    {
        ArgumentException.ThrowIfNullOrEmpty(payload);
        using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8));
    }
}
