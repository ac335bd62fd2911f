/*
 * Builds an AdlWrapper with a logger that writes to standard error. Only when the wrapper reports
 * initialized does it print the driver version and two whole-system flags, then walk the adapter
 * array and print each adapter's readings. Any reading may be null, and its slot then prints
 * empty; leaving the using block disposes the wrapper.
 */
using System;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

// Does the host program's part: hands in a logger, creates the wrapper, prints its readings.
using (var adl = new AdlWrapper(new StandardErrorLog()))
{
    Console.WriteLine($"IsInitialized: {adl.IsInitialized}");
    if (adl.IsInitialized)
    {
        Console.WriteLine($"Driver version: {adl.GetDriverVersion()}");
        Console.WriteLine($"IsApu: {adl.IsApu()}");
        Console.WriteLine($"IsOverdriveNSupported: {adl.IsOverdriveNSupported()}");
        int numberOfAdapters = adl.GetNumberOfAdapters();
        Console.WriteLine($"Adapters: {numberOfAdapters}");
        // A null array ends the loop before its first pass through the adapters != null test.
        var adapters = adl.GetAdapterInfoArray(numberOfAdapters);
        for (int i = 0; adapters != null && i < numberOfAdapters; i++)
        {
            // Per-adapter calls take the entry's AdapterIndex, not the loop position i.
            int index = adapters.Value.ADLAdapterInfo[i].AdapterIndex;
            Console.WriteLine($"Adapter {index}: {adapters.Value.ADLAdapterInfo[i].AdapterName}");
            Console.WriteLine($"  active: {adl.IsAdapterActive(index)}");
            Console.WriteLine($"  BIOS version: {adl.GetBiosVersion(index)}");
            Console.WriteLine($"  temperature: {adl.GetTemperature(index):0.###} °C");
            Console.WriteLine($"  fan: {adl.GetFanPercentage(index):0.###} %");
            Console.WriteLine($"  framebuffer: {adl.GetFramebufferMB(index)} MB");
            var activity = adl.GetActivity(index);
            // Activity clocks print raw in ADL's units, whereas GetParameters already returns kHz
            // (the tests expect 50000 to come back as 500000).
            Console.WriteLine($"  activity: engine {activity?.EngineClock}, memory {activity?.MemoryClock} (10 kHz), load {activity?.ActivityPercent} %");
            var parameters = adl.GetParameters(index);
            Console.WriteLine($"  engine clock: {parameters?.EngineClock.Min}..{parameters?.EngineClock.Max} step {parameters?.EngineClock.Step} kHz");
            Console.WriteLine($"  memory clock: {parameters?.MemoryClock.Min}..{parameters?.MemoryClock.Max} step {parameters?.MemoryClock.Step} kHz");
            Console.WriteLine($"  vddc: {parameters?.Vddc.Min}..{parameters?.Vddc.Max} step {parameters?.Vddc.Step}");
        }
    }
}
