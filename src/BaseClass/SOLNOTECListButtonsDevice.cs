namespace SOLNOTEC.BaseClass
{
    // The device whose buttons an SDK button list shows; the lists only hand it on.
    public class SOLNOTECListButtonsDevice
    {
    }
}
