/*
 * Maps the length unit enum to singular unit names and throws for units that have no name here.
 * Custom, gigameter and megameter units raise NotSupportedException, and None and Unset raise
 * InvalidOperationException. Any other value, including an integer cast to the enum that matches
 * no member, reaches the discard arm's NotSupportedException.
 */
using System;

namespace FennoNex.Utilities
{
    public static class LengthUnitMapping

    {
        /// <summary>
        /// Callers can tell a unit system that was never set (InvalidOperationException) from a set
        /// one this mapping cannot name (NotSupportedException).
        /// </summary>
        public static string ToLengthUnitName(TrebleLengthUnit unit)
        {
            // Names are singular, and two also change the word: Dekameters maps to "Decameter" and
            // Microns to "Micrometer". A unit added to the enum without an arm here throws rather
            // than returning a name.
            return unit switch
            {
                TrebleLengthUnit.Angstroms => "Angstrom",
                TrebleLengthUnit.AstronomicalUnits => "AstronomicalUnit",
                TrebleLengthUnit.Centimeters => "Centimeter",
                TrebleLengthUnit.Decimeters => "Decimeter",
                TrebleLengthUnit.Dekameters => "Decameter",
                TrebleLengthUnit.Feet => "Foot",
                TrebleLengthUnit.Hectometers => "Hectometer",
                TrebleLengthUnit.Inches => "Inch",
                TrebleLengthUnit.Kilometers => "Kilometer",
                TrebleLengthUnit.LightYears => "LightYear",
                TrebleLengthUnit.Meters => "Meter",
                TrebleLengthUnit.Microinches => "Microinch",
                TrebleLengthUnit.Microns => "Micrometer",
                TrebleLengthUnit.Miles => "Mile",
                TrebleLengthUnit.Millimeters => "Millimeter",
                TrebleLengthUnit.Mils => "Mil",
                TrebleLengthUnit.Nanometers => "Nanometer",
                TrebleLengthUnit.NauticalMiles => "NauticalMile",
                TrebleLengthUnit.Parsecs => "Parsec",
                TrebleLengthUnit.PrinterPicas => "PrinterPica",
                TrebleLengthUnit.PrinterPoints => "PrinterPoint",
                TrebleLengthUnit.Yards => "Yard",
                TrebleLengthUnit.CustomUnits => throw new NotSupportedException("Custom units are not supported"),
                TrebleLengthUnit.Gigameters => throw new NotSupportedException("Gigameter units are not supported"),
                TrebleLengthUnit.Megameters => throw new NotSupportedException("Megameter units are not supported"),
                TrebleLengthUnit.None => throw new InvalidOperationException("Unit system must be defined"),
                TrebleLengthUnit.Unset => throw new InvalidOperationException("Unit system must be set"),
                _ => throw new NotSupportedException($"UnitSystem {unit} is unsupported")
            };
        }
    }
}
