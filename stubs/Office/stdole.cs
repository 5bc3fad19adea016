// Stands in for stdole.dll, the OLE Automation interop assembly: IPictureDisp, the picture type
// the ribbon's loadImage callback returns. It is a plain interface here, not the COM type, so no
// real OLE picture converts to it.
namespace stdole
{
    public partial interface IPictureDisp
    {
    }
}
