/*
 * Names three pixel classes: white, black, or anything else.
 */
namespace PelroNo.Pdf;

public enum Pixel
{
    White,
    Black,
    Other,
}
