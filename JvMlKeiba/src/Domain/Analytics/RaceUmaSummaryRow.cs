/*
 * Accumulates per-row totals over runners: finish counts through the base class, finish and
 * popularity sums and counts, and winning odds, from which it derives averages and a win-return
 * percentage; a second class only holds pedigree, breeder and mare fields.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics
{
	public sealed class RaceUmaSummaryRow : ChakudosuRow
	{
		public System.IComparable Order;
		public double WinOddsSum;
		public int OddsCount;
		public long NinkiSum;
		public long ChakujunSum;
		public int NinkiCount;
		public int ChakujunCount;
		public double? TanshoReturn
		{
			get
			{
				if (this.OddsCount <= 0)
				{
					return null;
				}
				// Winning odds are summed over every runner that has odds: ten such runners with
				// one winner at 5.0 give 50.
				return this.WinOddsSum / (double)this.OddsCount * 100.0;
			}
		}
		public double? AverageNinki
		{
			get
			{
				if (this.NinkiCount <= 0)
				{
					return null;
				}
				return (double)this.NinkiSum / (double)this.NinkiCount;
			}
		}
		public double? AverageChakujun
		{
			get
			{
				if (this.ChakujunCount <= 0)
				{
					return null;
				}
				return (double)this.ChakujunSum / (double)this.ChakujunCount;
			}
		}

		internal int Index;
		internal void Add(RaceUma h)
		{
			var chakujun = h.Chakujun.ToI;
			double? odds = h.Odds.HasValue ? (double?)h.Odds.ToF : null;
			int? ninki = h.Ninki.HasValue ? (int?)h.Ninki.ToI : null;
			this.Add(chakujun, odds, ninki);
		}
		internal void Add(int chakujun, double? odds, int? ninki)
		{
			// Every finish value goes to CountChakujun, but only finishes of 1 or more count
			// toward the average.
			this.CountChakujun(chakujun);
			if (chakujun >= 1)
			{
				this.ChakujunSum += (long)chakujun;
				this.ChakujunCount++;
			}
			if (odds != null)
			{
				this.OddsCount++;
				// Each runner with odds raises the count, but only winners add their odds to the
				// sum.
				if (chakujun == 1)
				{
					this.WinOddsSum += odds.GetValueOrDefault();
				}
			}
			if (ninki != null)
			{
				this.NinkiCount++;
				this.NinkiSum += (long)ninki.GetValueOrDefault();
			}
		}
	}

	public sealed class RaceUmaSummaryKetto
    {
		public string FName = "";
		public Keito FKeito;
		public string MfName = "";
		public Keito MfKeito;
		public Keito FKeitoMajor;
		public Keito FKeitoMiddle;
		public Keito MfKeitoMajor;
		public Keito MfKeitoMiddle;
		public string BreederName = "";
		public List<Inbreed> Inbreeds;
		public MareRecord MRecord;
	}
}
