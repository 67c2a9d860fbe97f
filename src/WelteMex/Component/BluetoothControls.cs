namespace WelteMex.Component;

/// <summary>
/// Bluetooth components registered by TaldezaController.GenerateComponents, from either of the two
/// bluetooth type ids.
/// </summary>
public static class BluetoothControls
{
    internal static TaldezaController Core { get; set; }

    public static Dictionary<string, string> ComponentNames { get; private set; } = new();
}
