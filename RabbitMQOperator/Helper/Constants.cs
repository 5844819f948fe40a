/*
 * Header key names kept as string constants under HeaderConstants.
 */
namespace RabbitMQOperator.Helper
{
	static class Constants
	{
		public static class HeaderConstants
		{
			public const string APIName = "API_NAME";
			public const string ResponseType = "__TypeId__";
		}
	}
}
