/*
 * Clamps a double into min..max by forwarding to Math.Clamp.
 */
using System;

namespace DalbeNia.Helpers
{
    internal static class MathHelper
    {
        internal static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);
    }
}
