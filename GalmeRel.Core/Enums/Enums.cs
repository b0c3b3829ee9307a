/*
 * Two enums list choices with Czech display text in Description attributes: bank statement formats
 * and document types.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;
/// <summary>
/// Each member has an explicit number, so reordering members leaves their numeric values unchanged.
/// </summary>
public enum BankFormat { [Description("Fio banka")] Fio = 0, [Description("Komerční banka")] Kb = 1, [Description("ČSOB")] Csob = 2, [Description("Česká spořitelna")] Cs = 3, [Description("Raiffeisenbank")] Raiffeisen = 4, [Description("mBank")] MBank = 5 }
public enum DokladTyp { [Description("Faktura - daňový doklad")] FakturaDanovyDoklad = 0, [Description("Doklad (neplátce DPH)")] Doklad = 1, [Description("Zjednodušený daňový doklad")] ZjednodusenyDanovyDoklad = 2, [Description("Dobropis - opravný daňový doklad")] DobropisDanovyDoklad = 3, [Description("Zálohová faktura")] ZalohovaFaktura = 4, [Description("Proforma faktura")] ProformaFaktura = 5 }
