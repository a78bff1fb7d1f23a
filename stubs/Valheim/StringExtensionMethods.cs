// Stand-in for Valheim's StringExtensionMethods: the deterministic string hash the game keys prefabs and ZDO values by.
public static partial class StringExtensionMethods
{
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			int a = 5381, b = a;
			for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
			{
				a = ((a << 5) + a) ^ str[i];
				if (i == str.Length - 1 || str[i + 1] == '\0') break;
				b = ((b << 5) + b) ^ str[i + 1];
			}
			return a + b * 1566083941;
		}
	}
}
