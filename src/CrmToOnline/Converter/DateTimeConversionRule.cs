/*
 * Chooses the time zone source: a fixed code, or the creator's, owner's or last modifier's zone.
 */
namespace CrmToOnline.Converter
{
    public enum DateTimeConversionRule
    {
        SpecificTimeZone,
        CreatedByTimeZone,
        OwnerTimeZone,
        LastUpdatedByTimeZone
    }
}
