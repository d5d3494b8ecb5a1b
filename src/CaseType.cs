/*
 * Maps each CaseType value to the camel-case string sent as the caseType query parameter, throwing
 * ArgumentOutOfRangeException for any undefined value such as (CaseType)5.
 */
using System;

namespace LanlaZa.Communicate.MetadataService.Client
{
	public enum CaseType
	{
		SmileDesign,
		Common
	}

	internal static class CaseTypeExtensions
	{
		public static string AsParameterName(this CaseType type)
		{
			switch(type)
			{
				case CaseType.SmileDesign:
					return "smileDesign";
				case CaseType.Common:
					return "common";
				default: 
					throw new ArgumentOutOfRangeException(nameof(type));
			}
		}
	}
}
