namespace SOLNOTEC.SDK
{
    // The driver that owns the SDK's devices: the library's caller implements it and hands it in
    public interface ICPLLCOwner
    {
    }
}
