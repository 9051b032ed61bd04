namespace FennoNex.Utilities
{
    /// <summary>
    /// The length units a model can be in, named as Rhino names its unit systems.
    /// </summary>
    public enum TrebleLengthUnit
    {
        None,
        Angstroms,
        AstronomicalUnits,
        Centimeters,
        CustomUnits,
        Decimeters,
        Dekameters,
        Feet,
        Gigameters,
        Hectometers,
        Inches,
        Kilometers,
        LightYears,
        Megameters,
        Meters,
        Microinches,
        Microns,
        Miles,
        Millimeters,
        Mils,
        Nanometers,
        NauticalMiles,
        Parsecs,
        PrinterPicas,
        PrinterPoints,
        Yards,
        Unset
    }
}
