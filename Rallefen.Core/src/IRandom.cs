/*
 * Random source: NextDouble for fractions, Next for integers below maxExclusive.
 */
namespace Rallefen.Core {
    public interface IRandom {
        double NextDouble();

        int Next(int maxExclusive);
    }
}
