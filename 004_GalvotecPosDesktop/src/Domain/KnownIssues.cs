/*
 * Holds a fixed catalogue of help entries for known errors and resolves an error code to one of
 * them. Each entry in All is built from a code, two texts, a list of remediation steps, an
 * optional diagnostic note and a technical detail text, all read from gaz. ForReason first folds
 * alias codes onto one canonical code through its ordered switch, where the first matching arm
 * wins, and then lets Find pick the entry with that code from All. Adding or renaming a code
 * therefore needs both a new entry in All and a switch arm that maps to its Code. A null code or
 * one that matches no arm yields null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galvotec.Pos.Desktop.Domain;

using baa;

/// <summary>
/// Inbyggt hjälpinnehåll för kända fel: en post under <see cref="All"/> per <b>kod</b>, med texter,
/// åtgärdssteg, en diagnostiknotis och en <b>teknisk detaljtext</b>.
/// </summary>
public static class KnownIssues
{
    /// <summary>
    /// Built once, when the class is first used, and exposed read-only; it holds seventeen entries.
    /// Order matters only to Find, which returns the first entry whose Code matches. Three entries
    /// omit diagnosticNote. Several entries share the same technicalDetail value, and one step
    /// value appears in two lists, so editing one of those gaz values changes every entry that
    /// refers to it. A new entry is returned by ForReason only once some switch arm passes its Code
    /// to Find.
    /// </summary>
    public static readonly IReadOnlyList<KnownIssue> All = new gaw<KnownIssue>(
    [
        new(gaz.aaV(), gaz.aaW(), gaz.aaw(),
            new gaw<string>(new[]
            {
                gaz.aaX(),
                gaz.aax(), gaz.aaY(), gaz.aay(), gaz.aaZ(),
            }),
            diagnosticNote: gaz.aaz(),
            technicalDetail: gaz.aBA()),
        new(gaz.aaK(), gaz.aBa(), gaz.aBB(),
            new gaw<string>(new[]
            {
                gaz.aBb(), gaz.aBC(), gaz.aBc(), gaz.aBD(), gaz.aBd(),
            }),
            diagnosticNote: gaz.aBE(),
            technicalDetail: gaz.aBe()),
        new(gaz.aaL(), gaz.aBF(), gaz.aBf(),
            new gaw<string>(new[]
            {
                gaz.aBG(), gaz.aBg(), gaz.aBH(), gaz.aBh(), gaz.aBI(), gaz.aBi(), gaz.aBJ(), gaz.aBj(), gaz.aBK(),
            }),
            diagnosticNote: gaz.aBk(),
            technicalDetail: gaz.aBL()),
        new(gaz.aaM(), gaz.aBl(), gaz.aBM(),
            new gaw<string>(new[] { gaz.aBm(), gaz.aBN(), gaz.aBn() }),
            diagnosticNote: gaz.aBO(),
            technicalDetail: gaz.aBo()),
        new(gaz.aaP(), gaz.aBP(), gaz.aBp(),
            new gaw<string>(new[] { gaz.aBQ(), gaz.aBq(), gaz.aBR() }),
            diagnosticNote: gaz.aBr(),
            technicalDetail: gaz.aBo()),
        new(gaz.aaO(), gaz.aBS(), gaz.aBs(),
            new gaw<string>(new[] { gaz.aBT(), gaz.aBt(), gaz.aBU() }),
            diagnosticNote: gaz.aBu(),
            technicalDetail: gaz.aBo()),
        new(gaz.aap(), gaz.aBV(), gaz.aBv(),
            new gaw<string>(new[] { gaz.aBW(), gaz.aBw(), gaz.aBX() }),
            technicalDetail: gaz.aBA()),
        new(gaz.aao(), gaz.aBx(), gaz.aBY(),
            new gaw<string>(new[] { gaz.aBy(), gaz.aBZ() }),
            diagnosticNote: gaz.aBz(),
            technicalDetail: gaz.abA()),
        new(gaz.aaR(), gaz.aba(), gaz.abB(),
            new gaw<string>(new[]
            {
                gaz.abb(),
                gaz.abC(), gaz.abc(),
            }),
            diagnosticNote: gaz.abD(),
            technicalDetail: gaz.abd()),
        new(gaz.aak(), gaz.abE(), gaz.abe(),
            new gaw<string>(new[]
            {
                gaz.abF(),
                gaz.abf(), gaz.abG(), gaz.aBK(),
            }),
            diagnosticNote: gaz.abg(),
            technicalDetail: gaz.aBA()),
        new(gaz.Ql(), gaz.abH(), gaz.abh(),
            new gaw<string>(new[] { gaz.abI(), gaz.abi(), gaz.abJ() }),
            diagnosticNote: gaz.abj(),
            technicalDetail: gaz.abK()),
        new(gaz.aau(), gaz.abk(), gaz.abL(),
            new gaw<string>(new[] { gaz.abl(), gaz.abM(), gaz.abm() }),
            diagnosticNote: gaz.abN(),
            technicalDetail: gaz.abn()),
        new(gaz.aaU(), gaz.abO(), gaz.abo(),
            new gaw<string>(new[] { gaz.abP(), gaz.abp(), gaz.abQ() }),
            diagnosticNote: gaz.abq(),
            technicalDetail: gaz.abn()),
        new(gaz.aaq(), gaz.abR(), gaz.abr(),
            new gaw<string>(new[]
            {
                gaz.abS(),
                gaz.abs(), gaz.abT(),
            }),
            technicalDetail: gaz.abt()),
        new(gaz.aal(), gaz.abU(), gaz.abu(),
            new gaw<string>(new[] { gaz.abV(), gaz.abv() }),
            diagnosticNote: gaz.abW(),
            technicalDetail: gaz.abn()),
        new(gaz.abw(), gaz.abX(), gaz.abx(),
            new gaw<string>(new[] { gaz.abY(), gaz.aby() }),
            technicalDetail: gaz.abt()),
        new(gaz.aav(), gaz.abZ(), gaz.abz(),
            new gaw<string>(new[]
            {
                gaz.aCA(),
                gaz.aCa(), gaz.aCB(),
            }),
            diagnosticNote: gaz.aCb(),
            technicalDetail: gaz.aCC()),
    ]);

    /// <summary>
    /// Slår upp felkoden (även dess alias) mot <see cref="All"/>.
    /// </summary>
    public static KnownIssue? ForReason(string? code) => code switch
    {
        null => null,
        _ when code == gaz.aas() || code == gaz.aaN() || code == gaz.aaQ() => Find(gaz.aaV()),
        _ when code == gaz.aaK() => Find(gaz.aaK()),
        _ when code == gaz.aaL() => Find(gaz.aaL()),
        _ when code == gaz.aaM() || code == gaz.aam() || code == gaz.aan() => Find(gaz.aaM()),
        _ when code == gaz.aaP() => Find(gaz.aaP()),
        _ when code == gaz.aaO() => Find(gaz.aaO()),
        _ when code == gaz.aap() => Find(gaz.aap()),
        _ when code == gaz.aao() => Find(gaz.aao()),
        _ when code == gaz.aaR() || code == gaz.aar() => Find(gaz.aaR()),
        _ when code == gaz.aak() || code == gaz.aaS() => Find(gaz.aak()),
        _ when code == gaz.Ql() || code == gaz.aaT() || code == gaz.QL() => Find(gaz.Ql()),
        _ when code == gaz.aau() => Find(gaz.aau()),
        _ when code == gaz.aaU() => Find(gaz.aaU()),
        _ when code == gaz.aaq() => Find(gaz.aaq()),
        _ when code == gaz.aal() => Find(gaz.aal()),
        _ when code == gaz.aat() => Find(gaz.aav()),
        _ => null,
    };

    /// <summary>
    /// Linear scan over All that compares Code using ordinal, case-sensitive string equality. If
    /// two entries share a code, the earlier one wins, and a code with no entry gives null rather
    /// than an exception. Each ForReason arm passes a canonical code here, so a mismatched code in
    /// an arm silently turns a known error into null.
    /// </summary>
    private static KnownIssue? Find(string code) => All.FirstOrDefault(i => i.Code == code);
}
