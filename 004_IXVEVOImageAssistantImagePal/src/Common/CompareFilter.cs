/*
 * Turns six on/off flags into one filter expression over CompareResultType. Each flag adds its own
 * equality clause, and the clauses are joined with OR. The result is wrapped in parentheses and
 * ANDed with a clause that excludes None. The constructor picks a default selection, UnselectAll
 * clears every flag, and Generate reads whatever the flags hold when it is called, so flags can be
 * changed freely between calls.
 */
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
	public class CompareFilter
	{
		public bool InTarget { get; set; }
		public bool InBase { get; set; }
		public bool BothSame { get; set; }
		public bool BothDiff { get; set; }
		public bool OutOfDate { get; set; }
		public bool YellowBang { get; set; }

		/// <summary>
		/// By default InBase, BothDiff, OutOfDate and YellowBang are on, and InTarget and BothSame
		/// are off.
		/// </summary>
		public CompareFilter()
		{
			InTarget = false;
			InBase = true;
			BothSame = false;
			BothDiff = true;
			OutOfDate = true;
			YellowBang = true;
		}

		public void UnselectAll()
		{
			InTarget = false;
			InBase = false;
			BothSame = false;
			BothDiff = false;
			OutOfDate = false;
			YellowBang = false;
		}

		/// <summary>
		/// Clauses are appended in a fixed order: InTarget, InBase, BothSame, BothDiff, OutOfDate,
		/// YellowBang. With the defaults the result is "(InTargetNotInRefImage OR BaseVersionLess
		/// OR InTargetDiffInRefImage OR VersionLess OR ProblemDevice) AND &lt;&gt; None", with each
		/// name written as its "CompareResultType = n" clause.
		/// </summary>
		public string Generate(object sender = null)
		{
			var inTargetText = "CompareResultType = " + (int) CompareResultType.InRefImageNotInTarget;
			var InBaseText = "CompareResultType = " + (int) CompareResultType.InTargetNotInRefImage;
			var bothSameText = "CompareResultType = " + (int) CompareResultType.InTargetSameInRefImage;
			var bothDiffText = "CompareResultType = " + (int) CompareResultType.InTargetDiffInRefImage;
			var outOfDateText = "CompareResultType = " + (int) CompareResultType.VersionLess;
			var yellowBangText = "CompareResultType = " + (int) CompareResultType.ProblemDevice;
			var anyme = "CompareResultType <> " + (int) CompareResultType.None;
			var baseVersionLessText = "CompareResultType = " + (int) CompareResultType.BaseVersionLess;

			var noneText = "CompareResultType = " + (int)CompareResultType.Empty;

			var final = string.Empty;

			if (InTarget)
				final += inTargetText;
			if (InBase)
			{
				if (string.IsNullOrEmpty(final))
					final += InBaseText;
				else
					final = $"{final} OR {InBaseText}";
				// InBase contributes two clauses. This second one needs no empty check, because
				// the line above has just made final non-empty.
				final = $"{final} OR {baseVersionLessText}";
			}
			if (BothSame)
			{
				if (string.IsNullOrEmpty(final))
					final += bothSameText;
				else
					final = $"{final} OR {bothSameText}";
			}
			if (BothDiff)
			{
				if (string.IsNullOrEmpty(final))
					final += bothDiffText;
				else
					final = $"{final} OR {bothDiffText}";
			}
			if (OutOfDate)
			{
				if (string.IsNullOrEmpty(final))
					final += outOfDateText;
				else
					final = $"{final} OR {outOfDateText}";
			}
			if (YellowBang)
			{
				if (string.IsNullOrEmpty(final))
					final += yellowBangText;
				else
					final = $"{final} OR {yellowBangText}";
			}
			// With every flag off the expression falls back to matching Empty, so the caller still
			// gets a well-formed expression instead of "() AND ...".
			if (string.IsNullOrEmpty(final)) final = noneText;

			// The parentheses make the OR chain bind as one group before the AND that excludes
			// None.
			final = $"({final}) AND {anyme}";

			return final;
		}
	}
}
