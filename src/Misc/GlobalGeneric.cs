/*
 * Plain mutable holders pairing an item with a target, optionally an extra.
 */
namespace LorlaNor.Services.Misc;

public class Global<T, Target>
{
    public T item;
    public Target target;
}

public class Global<T, Target, Extra>
{
    public T item;
    public Target target;
    public Extra extra;
}
