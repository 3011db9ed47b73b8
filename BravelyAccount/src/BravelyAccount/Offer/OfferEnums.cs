namespace BravelyAccount.Offer;

/// <summary>The three offer columns: the app's own arm, the annual value arm, the lifetime arm.</summary>
public enum OfferSlot { Hook, Gso, FrontLtv }

/// <summary>The plan a product sells (wire words in <see cref="OfferProductWire"/>).</summary>
public enum OfferProductPlan { Monthly, Annual, Lifetime, OneTime, Weekly }

/// <summary>What a purchase unlocks: this app's Pro, or Premium (every app).</summary>
public enum OfferProductGrant { AppPro, Premium }

/// <summary>Whether a subscription is sold with an intro: none, a free trial, or a paid first period.</summary>
public enum OfferProductIntro { None, Free, Paid }

/// <summary>How a product bills: a renewing subscription or a single purchase.</summary>
public enum OfferProductKind { Subscription, OneTime }

public enum OfferIntroKind { Free, Paid }

public enum OfferIntroUnit { Day, Week, Month, Year }

public enum OfferBillingPeriod { Month, Year }

/// <summary>The app's value type; it picks the hook arm (Rva: monthly trial, otherwise one-time).</summary>
public enum AppValueType { Unknown, Iva, Rva, Opp, Resident }

/// <summary>The four sections of a card, in wire form through <see cref="OfferCardSections"/>.</summary>
public enum OfferCardSection { Tagline, Price, Bullets, Extra }

public enum OfferCtaVariant { Default, Ghost, Loud, Accent }

/// <summary>Which price leads a card with an intro: the intro's own terms, or the billed price.</summary>
public enum OfferPriceEmphasis { Trial, Billed }

public enum OfferBonusShow { Always, Wide, Never }

public enum OfferBonusStyle { Rows, Icons }

public enum OfferPurchaseFailure { NotAvailable, StoreError }

/// <summary>How the offers page lays its cards out.</summary>
public enum OfferLayoutMode { Columns, Stack }

/// <summary>The step an offer window hosts; it picks the window's preferred size.</summary>
public enum OfferWindowStep { Welcome, SignIn, Setup, Guided, TrialPicker, Offer }

/// <summary>The theme colour an ink or stroke is drawn from.</summary>
public enum OfferInkRole { Primary, Accent, AccentInk, Strong }
