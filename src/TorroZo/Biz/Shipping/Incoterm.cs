namespace TorroZo.Biz.Shipping;

/// <summary>The Incoterms 2020 rule that says who pays duties and taxes.</summary>
public enum Incoterm
{
    Exw,
    Fca,
    Cpt,
    Cip,
    Dap,
    Dpu,
    Ddp,
    Fas,
    Fob,
    Cfr,
    Cif
}
