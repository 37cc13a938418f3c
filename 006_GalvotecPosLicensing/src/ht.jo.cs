#pragma warning disable CS8981 // the holder keeps the lower-case names the code calls

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Stand-in for the hidden-string holder <c>ht.jo</c> that the code calls and no other file holds.
/// Its texts are not recovered: every member returns its own name (nameof), so no
/// string is decoded or supplied in their place.
/// </summary>
internal static class ht
{
    internal static class jo
    {
        internal static string Cb() => nameof(Cb);
        internal static string Ce() => nameof(Ce);
        internal static string Cg() => nameof(Cg);
        internal static string Ch() => nameof(Ch);
        internal static string Ci() => nameof(Ci);
        internal static string Cs() => nameof(Cs);
        internal static string Ct() => nameof(Ct);
        internal static string Cx() => nameof(Cx);
        internal static string D() => nameof(D);
        internal static string DZ() => nameof(DZ);
        internal static string Df() => nameof(Df);
        internal static string E() => nameof(E);
        internal static string EF() => nameof(EF);
        internal static string EG() => nameof(EG);
        internal static string F() => nameof(F);
        internal static string GH() => nameof(GH);
        internal static string GL() => nameof(GL);
        internal static string GM() => nameof(GM);
        internal static string GN() => nameof(GN);
        internal static string GP() => nameof(GP);
        internal static string GQ() => nameof(GQ);
        internal static string GR() => nameof(GR);
        internal static string GS() => nameof(GS);
        internal static string GT() => nameof(GT);
        internal static string Gk() => nameof(Gk);
        internal static string Gl() => nameof(Gl);
        internal static string Gm() => nameof(Gm);
        internal static string Gn() => nameof(Gn);
        internal static string Go() => nameof(Go);
        internal static string Gp() => nameof(Gp);
        internal static string Gq() => nameof(Gq);
        internal static string Gr() => nameof(Gr);
        internal static string Gs() => nameof(Gs);
        internal static string Gt() => nameof(Gt);
        internal static string Gx() => nameof(Gx);
        internal static string aK() => nameof(aK);
        internal static string at() => nameof(at);
        internal static string d() => nameof(d);
        internal static string e() => nameof(e);
        internal static string f() => nameof(f);
        internal static string gC() => nameof(gC);
        internal static string gD() => nameof(gD);
        internal static string gE() => nameof(gE);
        internal static string gF() => nameof(gF);
        internal static string gc() => nameof(gc);
        internal static string gd() => nameof(gd);
        internal static string ge() => nameof(ge);
        internal static string gf() => nameof(gf);
        internal static string gh() => nameof(gh);
        internal static string hG() => nameof(hG);
        internal static string hH() => nameof(hH);
        internal static string hJ() => nameof(hJ);
        internal static string hK() => nameof(hK);
        internal static string hL() => nameof(hL);
        internal static string hM() => nameof(hM);
        internal static string hN() => nameof(hN);
        internal static string hO() => nameof(hO);
        internal static string he() => nameof(he);
        internal static string hg() => nameof(hg);
        internal static string hi() => nameof(hi);
        internal static string hj() => nameof(hj);
        internal static string hk() => nameof(hk);
        internal static string hl() => nameof(hl);
        internal static string hm() => nameof(hm);
        internal static string hn() => nameof(hn);
        internal static string ho() => nameof(ho);
    }
}
