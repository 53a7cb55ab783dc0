/*
 * Declares a class that holds three untyped object fields and nothing else.
 */
#pragma warning disable CS8618, CS0169
namespace LorlaNor.Services.Misc
{
    public class Global
    {
        public object items;
        public object targets;
        public object extra;
    }
}
