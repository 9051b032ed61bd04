/*
 * Maps Rhino unit systems onto UnitsNet length units and converts values through UnitsNet. Unit
 * systems with no UnitsNet counterpart, or with no defined length, throw instead of returning a
 * value.
 */
using UnitsNet.Units;

namespace FennoNex.Geometry;

/// <summary>
/// Converts a double value between Rhino unit systems.
/// </summary>
public static class UnitConverter
{
    /// Converts a <paramref name="fromValue"/> using the provided Rhino units.
    public static double Convert(double fromValue, UnitSystem from, UnitSystem to)
    {
        // Both units are mapped before any conversion, so an unsupported from or to unit throws
        // even when fromValue is zero. Example: Convert(1500, Millimeters, Meters) gives 1.5.
        LengthUnit fromUnitsNetUnit = from.ToLengthUnit();
        LengthUnit toUnitsNetUnit = to.ToLengthUnit();
        return UnitsNet.UnitConverter.Convert(fromValue, fromUnitsNetUnit, toUnitsNetUnit);
    }

    /// <summary>
    /// Most cases match by name. Dekameters maps to Decameter and Microns to Micrometer.
    /// CustomUnits, Gigameters, Megameters, None, Unset and any unlisted value throw a plain
    /// Exception whose message names the case.
    /// </summary>
    public static UnitsNet.Units.LengthUnit ToLengthUnit(this UnitSystem unit)
    {
        return unit switch
        {
            UnitSystem.Angstroms => UnitsNet.Units.LengthUnit.Angstrom,
            UnitSystem.AstronomicalUnits => UnitsNet.Units.LengthUnit.AstronomicalUnit,
            UnitSystem.Centimeters => UnitsNet.Units.LengthUnit.Centimeter,
            UnitSystem.CustomUnits => throw new Exception("Custom units are not supported"),
            UnitSystem.Decimeters => UnitsNet.Units.LengthUnit.Decimeter,
            UnitSystem.Dekameters => UnitsNet.Units.LengthUnit.Decameter,
            UnitSystem.Feet => UnitsNet.Units.LengthUnit.Foot,
            UnitSystem.Gigameters => throw new Exception("Gigameter units are not supported"),
            UnitSystem.Hectometers => UnitsNet.Units.LengthUnit.Hectometer,
            UnitSystem.Inches => UnitsNet.Units.LengthUnit.Inch,
            UnitSystem.Kilometers => UnitsNet.Units.LengthUnit.Kilometer,
            UnitSystem.LightYears => UnitsNet.Units.LengthUnit.LightYear,
            UnitSystem.Megameters => throw new Exception("Megameter units are not supported"),
            UnitSystem.Meters => UnitsNet.Units.LengthUnit.Meter,
            UnitSystem.Microinches => UnitsNet.Units.LengthUnit.Microinch,
            UnitSystem.Microns => UnitsNet.Units.LengthUnit.Micrometer,
            UnitSystem.Miles => UnitsNet.Units.LengthUnit.Mile,
            UnitSystem.Millimeters => UnitsNet.Units.LengthUnit.Millimeter,
            UnitSystem.Mils => UnitsNet.Units.LengthUnit.Mil,
            UnitSystem.Nanometers => UnitsNet.Units.LengthUnit.Nanometer,
            UnitSystem.NauticalMiles => UnitsNet.Units.LengthUnit.NauticalMile,
            UnitSystem.None => throw new Exception("Unit system must be defined"),
            UnitSystem.Parsecs => UnitsNet.Units.LengthUnit.Parsec,
            UnitSystem.PrinterPicas => UnitsNet.Units.LengthUnit.PrinterPica,
            UnitSystem.PrinterPoints => UnitsNet.Units.LengthUnit.PrinterPoint,
            UnitSystem.Unset => throw new Exception("Unit system must be set"),
            UnitSystem.Yards => UnitsNet.Units.LengthUnit.Yard,

            _ => throw new Exception("UnitSystem is unsupported"),
        };
    }
}
