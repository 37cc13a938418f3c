using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Resources;
using OrderType = Galvotec.Pos.Contracts.OrderType;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Bardak etiketi karar ve etiket eşlemeleri.</summary>
public static class CupLabelRules
{
    /// <summary>Hazır etiket boyutları (mm).</summary>
    public static readonly IReadOnlyList<(double W, double H)> Presets = new (double, double)[]
    {
        (40, 30), (50, 30), (58, 40), (60, 40)
    };

    /// <summary>Müşteri-adı kuralı: bu adisyon tipinde sorulur mu?</summary>
    public static bool ShouldAsk(CustomerNamePrompt rule, OrderType type) => rule switch
    {
        CustomerNamePrompt.Always => true,
        CustomerNamePrompt.TakeAwayAndDelivery => type is OrderType.TakeAway or OrderType.Delivery,
        _ => false,
    };

    /// <summary>
    /// Sadakat üye ref'i ya da müşteri adından bardak etiketi önerisi: parantezden önceki ilk sözcük
    /// (en çok 30 karakter).
    /// </summary>
    public static string? Suggest(string? loyaltyMemberRef, string? customerName)
    {
        // The member ref is tried first and the customer name only if the ref yields no word, so a
        // null, empty or whitespace ref falls through to the name.
        foreach (var s in new[] { loyaltyMemberRef, customerName })
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            var head = s;
            // Only text before the first '(' is used; "Ayşe (VIP)" gives "Ayşe". A value that
            // starts with '(' yields no word and the next source is tried.
            var paren = head.IndexOf('(');
            if (paren >= 0) head = head[..paren];
            // Only spaces split words, and RemoveEmptyEntries skips repeated or leading spaces;
            // tabs stay inside the word.
            var first = head.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // The word is cut to 30 characters; a 35-character word keeps its first 30. If neither
            // source has a word, the result is null.
            if (!string.IsNullOrEmpty(first))
                return first.Length <= 30 ? first : first[..30];
        }
        return null;
    }

    /// <summary>Etiket boyutu metni (örn. "40 × 30 mm").</summary>
    public static string SizeText(double w, double h) =>
        string.Create(CultureInfo.InvariantCulture, $"{w:0.#} × {h:0.#} mm");
}
