namespace DeltaVMap.Mission;

// The stock-estimate figure: two numbers, both m/s. Needed is the mission's Δv; Short is how far
// the current partial stack falls below it.
internal readonly record struct StockEstimateFigure(double Needed, double Short);
