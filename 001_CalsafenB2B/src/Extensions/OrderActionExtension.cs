using Calsafen.B2B.Model;
using Calsafen.B2B.Resources;

namespace Calsafen.B2B.Extensions
{
    /// <summary>
    /// Extension for <see cref="OrderActions"/>
    /// </summary>
    public static class OrderActionExtension
    {
        /// <summary>
        /// Функция позволяет преобразовать строку в <see cref="OrderActions"/>
        /// </summary>
        public static OrderActions GetOrderAction(this string value)
        {
            // Compares against localized resource labels, so the input must be the label text
            // shown in the current culture.
            if (value == Strings.OrderActionsPdf) return OrderActions.Pdf;
            if (value == Strings.OrderActionsImages) return OrderActions.Images;
            if (value == Strings.OrderActionsMail) return OrderActions.Mail;
            if (value == Strings.OrderActionsCsv) return OrderActions.Csv;

            // Null, empty or unknown labels all map to None rather than throwing.
            return OrderActions.None;
        }
    }
}
