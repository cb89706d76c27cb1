/*
 * Serialized config that holds the DLC version, read and written through the shared instance.
 * Assigning the same value does nothing, and kChunkSize is 1 MiB.
 */
using common;
using UnityEngine;

public class DlcConfig : ScriptableConfig<DlcConfig>
{

	[SerializeField]
	private string version_;

	public const int kChunkSize = 1 * 1024 * 1024;

	#region Propertys

	public static string version
	{
		get { return instance.version_; }
		set
		{
			if (instance.version_ != value)
			{
				instance.version_ = value;
				MarkAsDirty();
			}
		}
	}

	#endregion

	#region Functions

	private static void MarkAsDirty()
	{
	}

	#endregion

}
