namespace Mortar.Game.Util;

/// <summary>Maps the angle slider to the aim angle; both run the same way, so Right and Up raise both.</summary>
public static class AimSliderMath
{
    public static double AngleFromSlider(double sliderValue, double min, double max) => Math.Clamp(sliderValue, min, max);

    public static double SliderFromAngle(double angleDeg, double min, double max) => Math.Clamp(angleDeg, min, max);
}
