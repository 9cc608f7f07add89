/*
 * Declares a pair of activate and deactivate hooks for view models.
 */
namespace TeltaTra.App.ViewModels;

public interface IActivatable
{
    void Activate();
    void Deactivate();
}
