using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace VALROVO.PhoneDesk.Core.Bluetooth;

/// <summary>The phones Windows has paired over Bluetooth. Windows only.</summary>
public static class BluetoothPhones
{
    public static async Task<IReadOnlyList<PairedPhone>> GetPairedPhonesAsync()
    {
        var phones = new List<PairedPhone>();
        foreach (var info in await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true)))
        {
            using var device = await BluetoothDevice.FromIdAsync(info.Id);
            if (device?.ClassOfDevice.MajorClass != BluetoothMajorClass.Phone) continue;
            // Windows doesn't say who made a phone; an iPhone keeps "iPhone" in its name.
            phones.Add(new PairedPhone(info.Id, info.Name, info.Name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)));
        }
        return phones;
    }
}
