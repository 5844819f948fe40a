/*
 * Deep-copies an object by binary-serializing it into a memory stream and deserializing it back.
 * Serializability is checked on the static type T before the null check, so a null source of a
 * non-serializable type still throws.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RabbitMQOperator.Extensions
{
	public static class ObjectExtension
	{
		public static T Clone<T>(this T source) where T : class
		{
			if (!typeof(T).IsSerializable)
			{
				throw new ArgumentException("The type must be serializable.", nameof(source));
			}

			if (source == null)
			{
				return default(T);
			}

			using (var stream = new MemoryStream())
			{
				var formatter = new BinaryFormatter();
				formatter.Serialize(stream, source);
				// The stream must be rewound, or Deserialize would start reading at its end.
				stream.Seek(0, SeekOrigin.Begin);
				return (T)formatter.Deserialize(stream);
			}
		}
	}
}
