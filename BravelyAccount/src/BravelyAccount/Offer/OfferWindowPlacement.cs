/*
 * Holds a window's position and size, pairing Width and Height into OfferWindowSize.
 */
namespace BravelyAccount.Offer;

public readonly record struct OfferWindowPlacement(double Left, double Top, double Width, double Height) {

    public OfferWindowSize Size => new(Width, Height);
}
