/*
 * Maps a BasketRequest onto compact createBasket JSON: one item object per request line, one
 * payment object per payment, an optional adjust object, and fixed values for fields the request
 * does not carry. Prices, payment amounts and the adjust value are passed through unchanged in
 * minor units.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// <see cref="BasketRequest"/> → token POS'un beklediği
    /// <c>createBasket</c> JSON'ı.
    /// </summary>
    public static class TokenBasketJson
    {
        public static string Build(BasketRequest request)
        {
            // For each line, type, vatID, limit and paymentType are always written as 0.
            var items = new JArray();
            foreach (var line in request.Items)
            {
                items.Add(new JObject
                {
                    ["barcode"] = line.Barcode,
                    ["name"] = line.Name,
                    ["pluNo"] = line.PluNo,
                    ["price"] = line.PriceMinor,
                    ["sectionNo"] = line.SectionNo,
                    ["taxPercent"] = line.TaxPercent,
                    ["type"] = 0,
                    ["unit"] = line.Unit,
                    ["vatID"] = 0,
                    ["limit"] = 0,
                    ["quantity"] = line.Quantity,
                    ["paymentType"] = 0,
                });
            }

            // Amounts stay in minor units; MockTokenProvider divides them by 100 when it echoes a
            // receipt.
            var payments = new JArray();
            foreach (var payment in request.Payments)
            {
                payments.Add(new JObject
                {
                    ["description"] = payment.Description,
                    ["amount"] = payment.AmountMinor,
                    ["type"] = payment.Type,
                });
            }

            // Adjust stays JSON null unless an adjust order exists with ValueMinor above zero;
            // zero or negative values drop it entirely.
            JToken adjust = JValue.CreateNull();
            if (request.Adjust is { ValueMinor: > 0 } adjustOrder)
            {
                adjust = new JObject
                {
                    ["description"] = adjustOrder.Description,
                    ["discountOrSurcharge"] = adjustOrder.DiscountOrSurcharge,
                    ["type"] = 0,
                    ["value"] = adjustOrder.ValueMinor,
                };
            }

            // customerInfo and infoReceiptInfo are always null, and createInvoice, isVoid and
            // isWayBill are always false.
            var root = new JObject
            {
                ["basketID"] = request.BasketId,
                ["createInvoice"] = false,
                ["documentType"] = request.DocumentType,
                ["taxFreeAmount"] = 0,
                ["isVoid"] = false,
                ["items"] = items,
                ["customerInfo"] = JValue.CreateNull(),
                ["paymentItems"] = payments,
                ["adjust"] = adjust,
                ["infoReceiptInfo"] = JValue.CreateNull(),
                ["isWayBill"] = false,
                ["note"] = request.Note,
            };

            return root.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
