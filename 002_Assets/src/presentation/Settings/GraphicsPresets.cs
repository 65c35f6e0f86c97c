/*
 * Four graphics presets numbered implicitly 0 to 3, so reordering them changes their values.
 */
namespace WarOfTimes.Presentation.Settings
{
    public enum GraphicsPreset { Low, Medium, High, Ultra }
}
