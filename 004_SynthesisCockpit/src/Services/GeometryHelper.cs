namespace SynthesisCockpit.Services;

/// <summary>Conversions from and to Revit's internal unit, the foot.</summary>
public static class GeometryHelper
{
    public static double FeetToM(double feet) => feet * 0.3048;
    public static double FeetToCm(double feet) => feet * 30.48;
    public static double MToFeet(double metres) => metres / 0.3048;
}
