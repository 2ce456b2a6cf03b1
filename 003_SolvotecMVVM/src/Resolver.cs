using Unity;

namespace Solvotec.MVVM
{
    /// <summary>
    /// Holds the program's one Unity container, configured at startup and read by view models.
    /// </summary>
    public static class Resolver
    {
        public static IUnityContainer Container { get; } = new UnityContainer();

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }
    }
}
