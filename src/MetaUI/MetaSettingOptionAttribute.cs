/*
 * Declares three attributes: one stores a MemberInclusion value fixed by its constructor, and two
 * carry no data, serving only as markers.
 */
using System;

namespace MetaUI
{
	public class MetaSettingOptionAttribute : Attribute
	{
		public MetaSettingOptionAttribute(MemberInclusion inclusion)
		{
			MemberInclusion = inclusion;
		}

		public MemberInclusion MemberInclusion { get; private set; }
	}

	public class MetaSettingSerializeAttribute : Attribute
	{
	}

	public class MetaSettingIgnoreAttribute : Attribute
	{
	}
}
