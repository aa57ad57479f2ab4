/// <summary>
/// Voice language-region codes, named language then region, as in EnUS for English (US).
/// </summary>
public enum InworldVoiceLanguage
{
    ArSA,
    DeDE,
    EnAU,
    EnGB,
    EnIN,
    EnNG,
    EnPH,
    EnSG,
    EnUS,
    EsES,
    EsMX,
    FrFR,
    HeIL,
    HiIN,
    ItIT,
    JaJP,
    KoKR,
    NlNL,
    PlPL,
    PtBR,
    PtPT,
    RuRU,
    ZhCN
}
