/*
 * Declares a contract with one parameterless check reporting whether a gate is unlocked.
 */
namespace QUALARA.EasyCreator.Services.Licensing;

public interface IBlogFeatureGate
{
    bool IsUnlocked();
}
