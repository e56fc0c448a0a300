using System.Globalization;

namespace PelroNo.Pdf;

/// <summary>
/// What a <c>paper=</c> value asks for: a sheet size in tenths of a millimetre and its DEVMODE paper code.
/// </summary>
public sealed record PaperSpec(int WidthTenthsMm, int LengthTenthsMm, short DmPaperSize)
{
    // DEVMODE paper codes for the named sheets.
    private const short DmPaperA4 = 9;
    private const short DmPaperA6 = 70;

    /// <summary>DMPAPER_USER — a custom size given by its length and width.</summary>
    private const short DmPaperUser = 256;

    /// <summary>The DEVMODEW fields the paper sits in.</summary>
    private const int FieldsOffset = 72;
    private const int OrientationOffset = 76;
    private const int PaperSizeOffset = 78;
    private const int PaperLengthOffset = 80;
    private const int PaperWidthOffset = 82;

    /// <summary>The paper fields of a DEVMODEW end at byte 84.</summary>
    private const int MinDevModeLength = 84;

    private const uint DmOrientation = 0x00000001;
    private const uint DmPaperSizeField = 0x00000002;
    private const uint DmPaperLength = 0x00000004;
    private const uint DmPaperWidth = 0x00000008;
    private const short DmOrientPortrait = 1;
    private const short DmOrientLandscape = 2;

    /// <summary>
    /// Reads a <c>paper=</c> value: a registered name, or <c>WidthxHeight</c> in millimetres.
    /// Null for anything else.
    /// </summary>
    public static PaperSpec? Parse(string? paper)
    {
        // Names and the "x" separator match case-insensitively; "A4" and "210X297" are both
        // accepted.
        string? key = paper?.Trim().ToLowerInvariant();
        switch (key)
        {
            case null or "": return null;
            case "a4": return new PaperSpec(2100, 2970, DmPaperA4);
            case "a6": return new PaperSpec(1050, 1480, DmPaperA6);
        }

        // Only exactly one "x" is accepted, and numbers parse in the invariant culture. "210x297"
        // becomes 2100 by 2970 tenths of a millimetre, while "210,5x297" fails.
        string[] dimensions = key.Split('x');
        if (dimensions.Length == 2 &&
            double.TryParse(dimensions[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double width) &&
            double.TryParse(dimensions[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double height) &&
            width is > 0 and <= 1000 && height is > 0 and <= 3000)
        {
            // Rounding to the nearest tenth: 210.04 mm becomes 2100.
            return new PaperSpec(
                (int)Math.Round(width * 10),
                (int)Math.Round(height * 10),
                DmPaperUser);
        }

        return null;
    }

    /// <summary>Stamps the paper onto a DEVMODEW, in place; false when it is too short to carry one.</summary>
    public bool ApplyTo(Span<byte> devMode)
    {
        // Offsets assume the wide-character DEVMODEW layout; a shorter block leaves the span
        // untouched.
        if (devMode.Length < MinDevModeLength)
            return false;

        // Existing field bits are kept, and only the four paper bits are added.
        uint fields = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(devMode[FieldsOffset..]);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
            devMode[FieldsOffset..],
            fields | DmOrientation | DmPaperSizeField | DmPaperLength | DmPaperWidth);

        // The orientation follows the dimensions given.
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
            devMode[OrientationOffset..],
            WidthTenthsMm <= LengthTenthsMm ? DmOrientPortrait : DmOrientLandscape);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(devMode[PaperSizeOffset..], DmPaperSize);
        // DEVMODE stores the length before the width. The casts cannot overflow given the limits
        // in Parse, and the named sizes fit too.
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
            devMode[PaperLengthOffset..], (short)LengthTenthsMm);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
            devMode[PaperWidthOffset..], (short)WidthTenthsMm);
        return true;
    }
}
