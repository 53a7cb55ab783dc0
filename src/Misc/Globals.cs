namespace LorlaNor.Services.Misc;

/// <summary>
/// Bu sınıfı FormulaService.EvaluateAsync metodundaki Globals'i sadece item üzerinden gitmek istiyorsan kullan
/// </summary> 
public class Globals<T>
{
    /// <summary>
    /// Public fields, not properties, so a script reaches them directly by name, such as item.
    /// </summary>
    public T item;
}


/// <summary>
/// Bu sınıfı FormulaService.EvaluateAsync metodundaki Globals'i ihtiyacına göre oluştur. Globals'e ait properties'lere script'in içinden ulaşabilirsin.
/// Mesela global isimli bir Globals classının altında items isimli bir string properytin varsa scriptin içinde global.items ile ulaşırsın.
/// </summary> 
public class Globals<T, Target>
{
    /// <summary>
    /// Script sees these as items and targets; names must match what the script uses.
    /// </summary>
    public T items;
    public Target targets;
    /// <summary>
    /// The mapping script adds each target with the index of the source row it was mapped from, for the child mappings.
    /// </summary>
    public List<(int Row, object Target)> _mapped = [];
}


/// <summary>
/// Generic kullanmak istemezsen Globals'i kendin yazabilirsin, oluşturduğun yerde de bunu Evaulatora metoda göndermen yeterli olacaktır
/// </summary> 
public class Globals<T, Target, TExtra>
{
    /// <summary>
    /// Same shape as the two-argument version plus extra for one more input.
    /// </summary>
    public T items;
    public Target targets;
    public List<(int Row, object Target)> _mapped = [];
    public TExtra extra;
}
