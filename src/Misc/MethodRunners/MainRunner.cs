/*
 * Declares a class that has no members.
 */
namespace LorlaNor.Services.Misc.MethodRunners
{
    public class MainRunner
    {
    }
}
