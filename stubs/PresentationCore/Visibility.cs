// Stand-in for WPF's System.Windows.Visibility (PresentationCore), which Mono does not have.
// Without it the core's view models that hold one cannot be loaded, and Entity Framework, which
// reads every type of the core while it builds the model, fails under Mono.
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible,
        Hidden,
        Collapsed
    }
}
