/*
 * Turns a volumetric airflow into mean velocity across a rectangular or circular duct section
 * sized in millimetres; each shape converts its size to square metres and hands off to one shared
 * division.
 */
namespace LanleRel.Core.Airflow;

public static class AirVelocityCalculator
{
    public static double? CalculateRectangular(
        double? airflow,
        double widthMillimeters,
        double heightMillimeters)
    {
        var areaSquareMeters = widthMillimeters / 1000.0 * heightMillimeters / 1000.0;
        return Calculate(airflow, areaSquareMeters);
    }

    public static double? CalculateCircular(double? airflow, double diameterMillimeters)
    {
        var diameterMeters = diameterMillimeters / 1000.0;
        var areaSquareMeters = Math.PI * diameterMeters * diameterMeters / 4.0;
        return Calculate(airflow, areaSquareMeters);
    }

    private static double? Calculate(double? airflow, double areaSquareMeters)
    {
        if (airflow is null || !(airflow.Value >= 0) || !(areaSquareMeters > 0))
        {
            return null;
        }

        // Hourly flow over 3600 × area: 360 through 100×100 mm gives 360 / (3600 × 0.01) = 10.
        return airflow.Value / (3600d * areaSquareMeters);
    }
}
