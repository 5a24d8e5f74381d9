/*
 * Defines the order actions, with None meaning no action, and the kinds of custom menu item.
 */
namespace Calsafen.B2B.Model
{
    public enum OrderActions
    {
        Pdf,
        Images,
        Mail,
        Csv,
        None
    }

    public enum CustomMenuItemType
    {
        UserInfo,
        Button
    }
}
