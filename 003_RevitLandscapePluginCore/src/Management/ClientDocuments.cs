/*
 * Turns a ClientDocument into a standalone, print-ready HTML page for an invoice or a receipt in
 * French, Arabic, Spanish or English, and writes plain-text payment reminders. InvoiceHtml and
 * ReceiptHtml each build a body: Party writes the client block, then the line or payment rows
 * follow. Every amount passes through Money and every label through Word. Page then wraps the body
 * with the styles, brand, title, number and dates. Caller text goes through E for HTML encoding,
 * and numbers, dates and codes go through Ltr so they keep left-to-right order on Arabic pages,
 * where Page sets dir to rtl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One invoice row. Its amount is not stored; it is computed as Qty times UnitPrice when the
    /// invoice is drawn.
    /// </summary>
    public sealed class DocumentLine
    {
        public string Text { get; set; }
        public double UnitPrice { get; set; }
        /// <summary>
        /// Defaults to 1, so a row built with only Text and UnitPrice shows its unit price as its
        /// amount.
        /// </summary>
        public double Qty { get; set; } = 1;
    }

    // A print-ready client document: the sender's brand, the client, the lines and totals;
    // numbers and dates are kept left to right so they read correctly in Arabic pages.
    public sealed class ClientDocument
    {
        public string BrandName { get; set; }
        public string BrandContact { get; set; }
        public string BrandLogo { get; set; }
        public string ClientName { get; set; }
        public string ClientAddress { get; set; }
        public string ClientTaxId { get; set; }
        public string Number { get; set; }
        public string Date { get; set; }
        public string DueDate { get; set; }
        public string Currency { get; set; }
        public List<DocumentLine> Lines { get; } = new List<DocumentLine>();
        /// <summary>
        /// Printed as given, because InvoiceHtml does not sum Lines, so the caller keeps it
        /// consistent with them. On a receipt it is the amount received.
        /// </summary>
        public double Total { get; set; }
        /// <summary>
        /// Read only by InvoiceHtml: the Paid row appears when it is above zero, and Total minus
        /// Paid is shown as the balance.
        /// </summary>
        public double Paid { get; set; }
        public string Status { get; set; }                            // invoices
        /// <summary>
        /// Each pair is an invoice number and the part of the receipt applied to it, listed in this
        /// order on the receipt.
        /// </summary>
        public List<(string invoice, double amount)> PaidInvoices { get; } = new List<(string invoice, double amount)>(); // receipts
        public string Method { get; set; }                            // receipts
        public string Reference { get; set; }                         // receipts
        public double Credit { get; set; }                            // receipts: left over and unapplied
        public string Note { get; set; }
    }

    public static partial class ClientDocuments
    {
        /// <summary>
        /// Caller text passes through this before entering the page; null becomes an empty string,
        /// so missing fields print as nothing.
        /// </summary>
        static string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
        // Left to right inside right-to-left text keeps dates and numbers readable.
        static string Ltr(string s) => "<bdi dir=\"ltr\">" + E(s) + "</bdi>";
        /// <summary>
        /// Decimals by currency code: 3 for TND, KWD, OMR and BHD, 0 for JPY and 2 otherwise. With
        /// the invariant culture and the N format, 1234.5 in TND gives "1,234.500 TND" and 1234.56
        /// in EUR gives "1,234.56 EUR", both kept left to right.
        /// </summary>
        static string Money(double v, string currency)
        {
            int places = currency == "TND" || currency == "KWD" || currency == "OMR" || currency == "BHD" ? 3
                : currency == "JPY" ? 0 : 2;
            return Ltr(v.ToString("N" + places, CultureInfo.InvariantCulture) + " " + currency);
        }

        /// <summary>
        /// Each entry holds the French text at index 0 and the Arabic at index 1. Keys are the
        /// English labels plus the payment method and invoice status codes.
        /// </summary>
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            ["Invoice"] = new[] { "Facture", "فاتورة" }, ["Receipt"] = new[] { "Reçu", "وصل" },
            ["Number"] = new[] { "Numéro", "الرقم" }, ["Date"] = new[] { "Date", "التاريخ" },
            ["Due date"] = new[] { "Échéance", "تاريخ الاستحقاق" },
            ["For"] = new[] { "Client", "إلى" }, ["Received from"] = new[] { "Reçu de", "استلمنا من" },
            ["Tax ID"] = new[] { "N° fiscal", "المعرف الجبائي" },
            ["Description"] = new[] { "Description", "البيان" }, ["Qty"] = new[] { "Qté", "الكمية" },
            ["Unit price"] = new[] { "Prix unitaire", "سعر الوحدة" }, ["Amount"] = new[] { "Montant", "المبلغ" },
            ["Total"] = new[] { "Total", "المجموع" }, ["Paid"] = new[] { "Payé", "المدفوع" },
            ["Balance due"] = new[] { "Reste à payer", "المتبقي" },
            ["Amount received"] = new[] { "Montant reçu", "المبلغ المستلم" },
            ["Method"] = new[] { "Mode de paiement", "طريقة الدفع" }, ["Reference"] = new[] { "Référence", "المرجع" },
            ["Applied to"] = new[] { "Affecté à", "مخصص لـ" },
            ["Credit left"] = new[] { "Avoir restant", "الرصيد المتبقي" },
            ["cash"] = new[] { "Espèces", "نقداً" }, ["bank_transfer"] = new[] { "Virement", "تحويل بنكي" },
            ["cheque"] = new[] { "Chèque", "صك" }, ["mobile_money"] = new[] { "Paiement mobile", "دفع عبر الهاتف" },
            ["other"] = new[] { "Autre", "أخرى" },
            ["paid"] = new[] { "Payée", "مدفوعة" }, ["overdue"] = new[] { "En retard", "متأخرة" },
            ["partially_paid"] = new[] { "Payée en partie", "مدفوعة جزئياً" }, ["sent"] = new[] { "À payer", "للدفع" },
            ["draft"] = new[] { "Brouillon", "مسودة" }, ["void"] = new[] { "Annulée", "ملغاة" },
        };

        /// <summary>
        /// Spanish has its own single-value table, keyed the same way as Words.
        /// </summary>
        static readonly Dictionary<string, string> Spanish = new Dictionary<string, string>
        {
            ["Invoice"] = "Factura", ["Receipt"] = "Recibo", ["Number"] = "Número", ["Date"] = "Fecha",
            ["Due date"] = "Vencimiento", ["For"] = "Cliente", ["Received from"] = "Recibido de",
            ["Tax ID"] = "NIF", ["Description"] = "Descripción", ["Qty"] = "Cant.",
            ["Unit price"] = "Precio unitario", ["Amount"] = "Importe", ["Total"] = "Total",
            ["Paid"] = "Pagado", ["Balance due"] = "Pendiente", ["Amount received"] = "Importe recibido",
            ["Method"] = "Forma de pago", ["Reference"] = "Referencia", ["Applied to"] = "Aplicado a",
            ["Credit left"] = "Saldo a favor",
            ["cash"] = "Efectivo", ["bank_transfer"] = "Transferencia", ["cheque"] = "Cheque",
            ["mobile_money"] = "Pago móvil", ["other"] = "Otro",
            ["paid"] = "Pagada", ["overdue"] = "Vencida", ["partially_paid"] = "Pagada en parte",
            ["sent"] = "Por pagar", ["draft"] = "Borrador", ["void"] = "Anulada",
        };

        /// <summary>
        /// A label or a payment/status code in the document's language: French and Arabic from
        /// Words, Spanish from Spanish. English, and a key the tables lack, shows the key itself
        /// with underscores as spaces and a capital first letter ("bank_transfer" → "Bank transfer").
        /// </summary>
        public static string Word(string key, string lang)
        {
            // Needed before the fallback, which reads text[0] and would fail on an empty key.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            if ((lang == "fr" || lang == "ar") && Words.TryGetValue(key, out var pair)) return pair[lang == "fr" ? 0 : 1];
            if (lang == "es" && Spanish.TryGetValue(key, out var es)) return es;
            string text = key.Replace('_', ' ');
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Wraps a body fragment in the full page. Only "ar" switches the direction to right to
        /// left, and the CSS follows it through text-align start/end and margin-inline-start.
        /// </summary>
        static string Page(ClientDocument d, string lang, string title, string body)
        {
            bool ar = lang == "ar";
            var s = new StringBuilder();
            s.Append("<!doctype html><html lang=\"" + lang + "\" dir=\""
                + (ar ? "rtl" : "ltr") + "\"><head><meta charset=\"utf-8\"><title>"
                + E(title) + " " + E(d.Number) + "</title><style>");
            s.Append("@page{size:A4;margin:16mm}body{font:14px/1.5 'Segoe UI',Tahoma,Arial,sans-serif;color:#1a1a1a;margin:0}.top{display:flex;justify-content:space-between;align-items:flex-start;gap:24px;border-bottom:2px solid #1f6b3a;padding-bottom:12px}");
            s.Append(".brand b{font-size:18px;display:block}.brand img{max-height:56px;max-width:180px;display:block;margin-bottom:6px}.muted{color:#555;font-size:13px;white-space:pre-line;unicode-bidi:plaintext}h1{margin:0;font-size:26px;color:#1f6b3a;text-align:end}.meta{text-align:end;margin-top:4px}");
            s.Append(".party{margin:18px 0}.party span{display:block;color:#555;font-size:12px}table{width:100%;border-collapse:collapse;margin-top:8px}th{background:#eef3ef;text-align:start;font-size:12px;padding:8px}td{padding:8px;border-bottom:1px solid #ddd}.n{text-align:end;white-space:nowrap}");
            s.Append(".totals{margin-top:12px;margin-inline-start:auto;width:300px}.totals div{display:flex;justify-content:space-between;padding:4px 0}.totals .big{font-size:17px;font-weight:700;border-top:2px solid #1f6b3a;margin-top:4px;padding-top:8px}.note{margin-top:20px;color:#444;white-space:pre-line}");
            s.Append("</style></head><body><div class=\"top\"><div class=\"brand\">");
            // Only values starting with "data:image/" are embedded inline; any other logo value is
            // left out, so the logo never points to an outside address.
            if (!string.IsNullOrEmpty(d.BrandLogo) && d.BrandLogo.StartsWith("data:image/", StringComparison.Ordinal))
                s.Append("<img src=\"" + E(d.BrandLogo) + "\" alt=\"\">");
            // The contact block uses white-space:pre-line from .muted, so line breaks in
            // BrandContact print as separate lines.
            s.Append("<b>" + E(d.BrandName) + "</b><div class=\"muted\">" + E(d.BrandContact)
                + "</div></div><div><h1>" + E(title) + "</h1><div class=\"meta\">"
                + E(Word("Number", lang)) + ": " + Ltr(d.Number) + "<br>" + E(Word("Date", lang)) + ": " + Ltr(d.Date));
            // A document without a due date leaves this row out.
            if (!string.IsNullOrEmpty(d.DueDate)) s.Append("<br>" + E(Word("Due date", lang)) + ": " + Ltr(d.DueDate));
            s.Append("</div></div></div>").Append(body);
            // Whitespace-only notes are skipped. A note prints after the body with its line breaks
            // kept.
            if (!string.IsNullOrWhiteSpace(d.Note)) s.Append("<div class=\"note\">" + E(d.Note) + "</div>");
            s.Append("</body></html>");
            return s.ToString();
        }

        /// <summary>
        /// Client block shared by both documents. The label is a Words key ("For" or "Received
        /// from"), and the address and tax ID lines appear only when set.
        /// </summary>
        static string Party(ClientDocument d, string lang, string label) =>
            "<div class=\"party\"><span>" + E(Word(label, lang)) + "</span><b>" + E(d.ClientName) + "</b>"
            + (string.IsNullOrEmpty(d.ClientAddress) ? string.Empty : "<br>" + E(d.ClientAddress))
            + (string.IsNullOrEmpty(d.ClientTaxId) ? string.Empty
                : "<br>" + E(Word("Tax ID", lang)) + ": " + Ltr(d.ClientTaxId)) + "</div>";

        /// <summary>
        /// The columns are description, quantity, unit price and amount. The totals sit under the
        /// table in a 300px box pushed to the end side.
        /// </summary>
        public static string InvoiceHtml(ClientDocument d, string lang)
        {
            string c = d.Currency;
            var s = new StringBuilder(Party(d, lang, "For"));
            s.Append("<table><thead><tr><th>" + E(Word("Description", lang)) + "</th><th class=\"n\">" + E(Word("Qty", lang))
                + "</th><th class=\"n\">" + E(Word("Unit price", lang)) + "</th><th class=\"n\">" + E(Word("Amount", lang)) + "</th></tr></thead><tbody>");
            // Quantity prints with up to two decimals and no trailing zeros, so 2.5 shows "2.5"
            // and 3 shows "3". A row of 2.5 × 40 in EUR shows "100.00 EUR".
            foreach (var l in d.Lines)
                s.Append("<tr><td>" + E(l.Text) + "</td><td class=\"n\">" + Ltr(l.Qty.ToString("0.##", CultureInfo.InvariantCulture))
                    + "</td><td class=\"n\">" + Money(l.UnitPrice, c) + "</td><td class=\"n\">" + Money(l.Qty * l.UnitPrice, c) + "</td></tr>");
            s.Append("</tbody></table><div class=\"totals\"><div><span>" + E(Word("Total", lang)) + "</span><b>"
                + Money(d.Total, c) + "</b></div>");
            if (d.Paid > 0) s.Append("<div><span>" + E(Word("Paid", lang)) + "</span><span>" + Money(d.Paid, c) + "</span></div>");
            // The balance is always shown and is Total minus Paid: a Total of 500 and a Paid of
            // 200 give 300.
            s.Append("<div class=\"big\"><span>" + E(Word("Balance due", lang)) + "</span><span>"
                + Money(d.Total - d.Paid, c) + "</span></div></div>");
            return Page(d, lang, Word("Invoice", lang), s.ToString());
        }

        /// <summary>
        /// Total is printed as the amount received in a full-width box at the top; Lines are not
        /// drawn on a receipt.
        /// </summary>
        public static string ReceiptHtml(ClientDocument d, string lang)
        {
            string c = d.Currency;
            var s = new StringBuilder(Party(d, lang, "Received from"));
            s.Append("<div class=\"totals\" style=\"margin-inline-start:0;width:100%\"><div class=\"big\"><span>"
                + E(Word("Amount received", lang)) + "</span><span>" + Money(d.Total, c) + "</span></div>");
            // A null Method shows as "other". An unknown code still prints through Word's
            // fallback, so "card" becomes "Card" in every language.
            s.Append("<div><span>" + E(Word("Method", lang)) + "</span><span>" + E(Word(d.Method ?? "other", lang)) + "</span></div>");
            if (!string.IsNullOrEmpty(d.Reference)) s.Append("<div><span>" + E(Word("Reference", lang)) + "</span><span>" + Ltr(d.Reference) + "</span></div>");
            s.Append("</div>");
            // The allocation table appears only when the payment was applied to at least one
            // invoice.
            if (d.PaidInvoices.Count > 0)
            {
                s.Append("<table><thead><tr><th>" + E(Word("Applied to", lang)) + "</th><th class=\"n\">" + E(Word("Amount", lang)) + "</th></tr></thead><tbody>");
                foreach (var (invoice, amount) in d.PaidInvoices)
                    s.Append("<tr><td>" + Ltr(invoice) + "</td><td class=\"n\">" + Money(amount, c) + "</td></tr>");
                s.Append("</tbody></table>");
            }
            // Credit is the unapplied remainder and is shown only when above zero.
            if (d.Credit > 0)
                s.Append("<div class=\"totals\"><div><span>" + E(Word("Credit left", lang)) + "</span><span>"
                    + Money(d.Credit, c) + "</span></div></div>");
            return Page(d, lang, Word("Receipt", lang), s.ToString());
        }

        /// <summary>
        /// Returns plain text, not HTML, with the arguments joined as given, so amount and dueDate
        /// should already be formatted. Any lang other than fr, es or ar gives the English message.
        /// </summary>
        public static string Reminder(string lang, string clientName, string number, string amount, string dueDate, string engineer)
        {
            switch (lang)
            {
                case "fr": return "Bonjour " + clientName + ", la facture " + number + " de " + amount + " était à payer le " + dueDate + ". Merci de régler ce montant. Cordialement, " + engineer;
                case "es": return "Hola " + clientName + ", la factura " + number + " de " + amount + " vencía el " + dueDate + ". Le rogamos que abone este importe. Un saludo, " + engineer;
                case "ar": return "السلام عليكم " + clientName + "، الفاتورة " + number + " بمبلغ " + amount + " كان موعد دفعها " + dueDate + ". نرجو تسديد المبلغ. مع التحية، " + engineer;
                default: return "Hello " + clientName + ", invoice " + number + " for " + amount + " was due on " + dueDate + ". Please settle this amount. Regards, " + engineer;
            }
        }
    }
}
