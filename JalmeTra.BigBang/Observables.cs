using System.Reactive;
using System.Reactive.Linq;

namespace JalmeTra.BigBang
{
    public static class Observables
    {
        /// <summary>
        /// A cold observable that gives one Unit and completes, so each await or subscription starts a chain once.
        /// </summary>
        public static IObservable<Unit> UnitDefault => Observable.Return(Unit.Default);
    }
}
