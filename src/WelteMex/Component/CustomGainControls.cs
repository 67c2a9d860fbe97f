namespace WelteMex.Component;

/// <summary>
/// Custom controls components registered by TaldezaController.GenerateComponents for gain use.
/// </summary>
public static class CustomGainControls
{
    internal static TaldezaController Core { get; set; }

    public static Dictionary<string, string> ComponentNames { get; private set; } = new();
}
