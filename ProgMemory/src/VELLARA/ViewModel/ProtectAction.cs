/*
 * Two-valued choice in the view-model layer between applying and removing protection.
 */
namespace ProgMemory.VELLARA.ViewModel
{
    public enum ProtectAction { Apply, Remove }
}
