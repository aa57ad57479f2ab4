/// <summary>
/// Names the supported chat models and maps each to its API model id string; an undefined enum
/// value throws rather than falling back.
/// </summary>
public enum AIModels
{
    GPT_4_1,
    GPT_4_1_NANO,
    GPT_4o
}

public static class AIModelsExtensions
{
    public static string ToId(this AIModels model)
    {
        return model switch
        {
            AIModels.GPT_4_1 => "gpt-4.1",
            AIModels.GPT_4_1_NANO => "gpt-4.1-nano",
            AIModels.GPT_4o => "gpt-4o",
            _ => throw new System.ArgumentOutOfRangeException(nameof(model), model, null)
        };
    }
}
