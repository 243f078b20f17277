// Stand-in for the host application's virtual-instrument status type.
namespace Brimerel.GCMS.Xcalibur
{
    public enum VirInstStatus
    {
        NotConnected,
        ConfigError,
        Ready,
        Busy,
        SCSError,
        VirInst_ProgramError
    }
}
