/*
 * Lists the printer command languages a label job can target, plus Auto and Custom.
 */
namespace Drabeno.Drivers.LabelPrinter.RawCommand;

public enum LabelCommandLanguage
{
    WindowsDriver,
    Tspl,
    Zpl,
    Epl,
    PplA,
    PplB,
    Auto,
    Custom
}
