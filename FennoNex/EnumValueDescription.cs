/*
 * Holds one enum value together with its display text.
 */
using System;

namespace FennoNex
{
    public class EnumValueDescription
    {
        public Enum Value { get; set; }
        public string Description { get; set; }
    }
}
