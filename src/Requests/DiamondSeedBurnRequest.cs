/*
 * Parameters for burning a seed through a named reader: the seed bytes plus algorithm, step and
 * standby settings.
 */
using ApplicationCore.Enums.Diamond;

namespace ApplicationCore.Requests;

public class DiamondSeedBurnRequest
{
    public string ReaderName { get; set; }
    public DiamondAlgorithm DiamondAlgorithm { get; set; }
    public DiamondStep DiamondStep { get; set; }
    public DiamondStandby DiamondStandby { get; set; }
    public byte[] Seed { get; set; }
}
