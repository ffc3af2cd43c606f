/*
 * Maps rate values to byte-sized indices in a small table of distinct rates. Slot 0 holds the
 * default rate given to the constructor, and zero gets its own slot the first time it is seen. Any
 * other rate reuses an earlier entry within 1% of it or is appended. Once the table holds 249
 * entries, new rates map to the nearest existing entry instead.
 */
using System;
using System.Collections;

//********************************************************************************
namespace TorraNor.FODDs.eicFOD
//********************************************************************************
{
	//********************************************************************************
	//Represents AppRate objects
	//********************************************************************************
	internal class Rates
	//********************************************************************************
	{
		/// <summary>
		/// Holds boxed doubles that are only appended, never removed, so a returned index keeps
		/// pointing at the same rate.
		/// </summary>
		ArrayList _rates = null;
		/// <summary>
		/// Slot of the zero rate, or -1 until LoadRate first sees zero.
		/// </summary>
		int _zeroIndex = -1;

		//********************************************************************************
		// constructor
		//********************************************************************************
		public Rates(double defaultRate)
		//********************************************************************************
		{
			//create a new collection...
			_rates = new ArrayList();
			// Adding a default 'blank' rate, so that _zero is not index 0. 
			_rates.Add(defaultRate);
		}

		//********************************************************************************
		//Implementation of the '[]' property
		//********************************************************************************
		public double this[int index]
		//********************************************************************************
		{
			get 
			{
				return (double)_rates[index];
			}
		}

		//********************************************************************************
		//Implementation of the 'Count' property
		//********************************************************************************
		public  int Count
		//********************************************************************************
		{
			get
			{
				// The count includes the default in slot 0 and, once it has been added, the zero
				// slot.
				return _rates.Count;
			}
		}

		//********************************************************************************
		public byte LoadRate(double rate)
		//********************************************************************************
		{

			// Any rate within 0.00001 of zero counts as zero and always maps to the single zero
			// slot.
			if (rate > -0.00001 && rate < 0.00001)
			{
				if (_zeroIndex < 0)
				{
					// The zero slot is appended without the 249-entry check, so when the table is
					// already full Count can reach 250, which still fits in a byte.
					_rates.Add(0.0);
					_zeroIndex = _rates.Count -1;
				}

				return (byte)_zeroIndex;
			}
			else
			{
				byte index;

				// The search starts at 1, so the default in slot 0 is never matched, and the first
				// match wins. A stored rate matches if it lies strictly within 1% of the new rate.
				// Loading 100 and then 100.5 gives 99.495 < 100 < 101.505, so 100.5 reuses the
				// slot of 100.
				for (index = 1;index<_rates.Count;index++)
				{
					double testRate = (double)_rates[index];

					if (testRate > 0.99 * rate && testRate < 1.01 * rate)
					{
						return index;
					}
				}

				// Rates are appended while fewer than 249 entries exist, so appended indices run
				// up to 248.
				if (_rates.Count < 249)
				{
					_rates.Add(rate);
					return (byte)(_rates.Count -1);
				}
				else
				{
					// When the table is full, the entry with the smallest absolute difference is
					// chosen. On ties the lowest index wins, because only a strictly smaller
					// difference replaces the current choice.
					byte closestIndex = 1;
					double min = 999999999999999d;

					for (index = 1;index<_rates.Count;index++)
					{
						double testRate = (double)_rates[index];
						double diff = (testRate < rate ? rate - testRate : testRate - rate);

						if (diff < min)
						{
							min = diff;
							closestIndex = index;
						}
					}

					return closestIndex;
				}
			}
		}
	}
}
