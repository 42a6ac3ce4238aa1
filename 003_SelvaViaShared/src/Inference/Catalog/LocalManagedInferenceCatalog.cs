/*
 * Decides whether a host can run a given runtime, model and run profile locally, and holds a set
 * of sampling settings. CheckHostResources tests system memory first, then free disk, and returns
 * the first failure code it finds. Fits needs that check to pass and at least one GPU that meets
 * the vendor, runtime and memory rules.
 */
using System.Linq;

namespace SelvaVia.Shared.Inference.Catalog;

public sealed record LocalManagedInferenceProfile(
    LlamaRuntimeVariant Runtime,
    LocalModelInfo Model,
    LocalInferenceRunProfile RunProfile)
{
    public GpuVendor GpuVendor => GpuVendor.Nvidia;
    public long RequiredGpuMemoryBytes => LocalInferenceEligibility.GetRequiredMemoryBytes(Model, RunProfile);
    public long MinimumSystemMemoryBytes => Model.MinimumSystemMemoryBytes;
    public long MinimumFreeDiskBytes => Model.MinimumFreeDiskBytes;

    /// <summary>
    /// Uses the disk-space object's own rule for the required bytes; if the host reports no
    /// disk-space facts, this falls back to the model's plain minimum.
    /// </summary>
    public long RequiredDiskBytes(HostHardwareInfo hardware) =>
        hardware.LocalAiDiskSpace?.RequiredBytes(MinimumFreeDiskBytes) ?? MinimumFreeDiskBytes;

    internal LocalInferenceEligibilityFailureCode CheckHostResources(HostHardwareInfo hardware, bool installed)
    {
        // A minimum of zero skips the memory test; an unknown memory total gives
        // HardwareFactsIncomplete rather than InsufficientSystemMemory.
        if (MinimumSystemMemoryBytes > 0
            && (!hardware.TotalPhysicalMemoryBytes.HasValue
                || hardware.TotalPhysicalMemoryBytes.Value < MinimumSystemMemoryBytes))
        {
            return hardware.TotalPhysicalMemoryBytes.HasValue
                ? LocalInferenceEligibilityFailureCode.InsufficientSystemMemory
                : LocalInferenceEligibilityFailureCode.HardwareFactsIncomplete;
        }

        // The disk test runs only when the model is not installed yet; missing disk facts then
        // count as incomplete.
        if (!installed && MinimumFreeDiskBytes > 0)
        {
            if (hardware.LocalAiDiskSpace is null)
            {
                return LocalInferenceEligibilityFailureCode.HardwareFactsIncomplete;
            }

            if (hardware.LocalAiDiskSpace.AvailableBytes < RequiredDiskBytes(hardware))
            {
                return LocalInferenceEligibilityFailureCode.InsufficientDiskSpace;
            }
        }

        return LocalInferenceEligibilityFailureCode.None;
    }

    /// <summary>
    /// When installed is true, a GPU skips the IsNemotronBolt qualification and current-free-memory
    /// tests and needs only vendor, prerequisites and effective memory.
    /// </summary>
    internal bool Fits(HostHardwareInfo hardware, bool installed = false) =>
        CheckHostResources(hardware, installed) == LocalInferenceEligibilityFailureCode.None
        && hardware.Gpus.Any(gpu =>
            gpu.Vendor == GpuVendor
            && LocalInferenceQualificationPolicy.HasRuntimePrerequisites(gpu, Runtime)
            && LocalInferenceQualificationPolicy.GetEffectiveTotalMemoryBytes(gpu) >= RequiredGpuMemoryBytes
            && (installed
                || !LocalInferenceQualificationPolicy.IsNemotronBolt(Model)
                || (LocalInferenceQualificationPolicy.IsQualifiedBoltGpu(gpu)
                    && LocalInferenceQualificationPolicy.GetCurrentFreeMemoryBytes(hardware, gpu, Model) >=
                       RequiredGpuMemoryBytes)));
}

public sealed record ModelSamplingPreset(
    double Temperature,
    int TopK,
    double TopP,
    double MinP,
    double RepetitionPenalty,
    double PresencePenalty);
