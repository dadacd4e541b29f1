using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Entities;
using Velrovia.IO;
using Velrovia.Util;

namespace Velrovia.Core
{
	/// <summary>
	/// The content manager of the game and of each screen that needs its own root. Asset names are
	/// written with '\' and without extension. With source assets, a texture is read from its .png
	/// (a blank white 1x1 texture, drawn in its tint, stands in for missing art), a sound from its .wav, and any other type
	/// from its .xml data file; built assets (.xnb, such as the sprite fonts) go through the
	/// ContentManager (a model without meshes stands in for a missing model, and a missing effect
	/// loads as null: the FX shaders can't be built on every machine). Loaded assets are
	/// kept by name; LoadFromData always reads the file afresh.
	/// </summary>
	public class ContentTracker : ContentManager
	{
		readonly bool useSourceAssets;

		readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

		static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

		static Type[] settingsTypes;

		static XmlAttributeOverrides ignoredMembers;

		public ContentTracker(IServiceProvider services, bool useSourceAssets)
			: base(services)
		{
			this.useSourceAssets = useSourceAssets;
		}

		/// <summary>
		/// Full path of an asset file under RootDirectory, beside the program.
		/// </summary>
		string GetSourcePath(string assetName, string extension)
		{
			string root = FileUtils.GetCurrentPlatformPath(RootDirectory);
			return Path.Combine(AppContext.BaseDirectory, root, FileUtils.GetCurrentPlatformPath(assetName) + extension);
		}

		public override T Load<T>(string assetName)
		{
			assetName = FileUtils.GetCurrentPlatformPath(assetName);

			object asset;
			if (loaded.TryGetValue(assetName, out asset))
			{
				return (T)asset;
			}

			T result = LoadAsset<T>(assetName);
			loaded[assetName] = result;
			return result;
		}

		T LoadAsset<T>(string assetName)
		{
			if (useSourceAssets)
			{
				if (typeof(T) == typeof(Texture2D))
				{
					string png = GetSourcePath(assetName, ".png");
					if (File.Exists(png))
					{
						return (T)(object)Texture2D.FromFile(GetGraphicsDevice(), png);
					}
					if (!File.Exists(GetSourcePath(assetName, ".xnb")))
					{
						Texture2D blank = new Texture2D(GetGraphicsDevice(), 1, 1);
						blank.SetData(new[] { Color.White });
						return (T)(object)blank;
					}
				}
				else if (typeof(T) == typeof(Model))
				{
					if (!File.Exists(GetSourcePath(assetName, ".xnb")))
					{
						return (T)(object)new Model(GetGraphicsDevice(), new List<ModelBone>(), new List<ModelMesh>());
					}
				}
				else if (typeof(T) == typeof(Effect))
				{
					if (!File.Exists(GetSourcePath(assetName, ".xnb")))
					{
						return default(T);
					}
				}
				else if (typeof(T) == typeof(SoundEffect))
				{
					string wav = GetSourcePath(assetName, ".wav");
					if (File.Exists(wav))
					{
						return (T)(object)SoundEffect.FromFile(wav);
					}
				}
				else if (File.Exists(GetSourcePath(assetName, ".xml")))
				{
					return LoadFromData<T>(assetName);
				}
			}

			return base.Load<T>(assetName);
		}

		GraphicsDevice GetGraphicsDevice()
		{
			return ((IGraphicsDeviceService)ServiceProvider.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
		}

		/// <summary>
		/// Reads the XML data file assetName.xml under RootDirectory. Where the data declares an
		/// EntitySettings, any settings class derived from it may be named with xsi:type. A
		/// Dictionary is read from a Dictionary element of Item elements, each a Key and a Value.
		/// </summary>
		public T LoadFromData<T>(string assetName)
		{
			using (FileStream stream = File.OpenRead(GetSourcePath(assetName, ".xml")))
			{
				if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					return (T)ReadDictionary(typeof(T), stream);
				}
				return (T)GetSerializer(typeof(T)).Deserialize(stream);
			}
		}

		/// <summary>
		/// One entry of a Dictionary data file.
		/// </summary>
		[XmlType("Item")]
		public class DictionaryItem<TKey, TValue>
		{
			public TKey Key;
			public TValue Value;
		}

		static System.Collections.IDictionary ReadDictionary(Type dictionaryType, Stream stream)
		{
			Type itemType = typeof(DictionaryItem<,>).MakeGenericType(dictionaryType.GetGenericArguments());
			Type listType = typeof(List<>).MakeGenericType(itemType);
			System.Collections.IList items = (System.Collections.IList)new XmlSerializer(listType, new XmlRootAttribute("Dictionary")).Deserialize(stream);

			System.Collections.IDictionary dictionary = (System.Collections.IDictionary)Activator.CreateInstance(dictionaryType);
			foreach (object item in items)
			{
				dictionary.Add(itemType.GetField("Key").GetValue(item), itemType.GetField("Value").GetValue(item));
			}
			return dictionary;
		}

		/// <summary>
		/// XmlSerializer built with the settings classes as extra types, and with the members
		/// marked ContentSerializerIgnore ignored; kept per type, as such serializers are not
		/// cached by the framework.
		/// </summary>
		static XmlSerializer GetSerializer(Type type)
		{
			lock (serializers)
			{
				XmlSerializer serializer;
				if (!serializers.TryGetValue(type, out serializer))
				{
					if (settingsTypes == null)
					{
						FindSettingsTypes();
					}
					serializer = new XmlSerializer(type, ignoredMembers, settingsTypes, null, null);
					serializers[type] = serializer;
				}
				return serializer;
			}
		}

		static void FindSettingsTypes()
		{
			List<Type> types = new List<Type>();
			ignoredMembers = new XmlAttributeOverrides();

			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.IsDynamic)
				{
					continue;
				}

				Type[] assemblyTypes;
				try
				{
					assemblyTypes = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					assemblyTypes = e.Types.Where(t => t != null).ToArray();
				}

				foreach (Type t in assemblyTypes)
				{
					if (t.IsClass && !t.IsAbstract && (t.IsPublic || t.IsNestedPublic) && !t.ContainsGenericParameters && typeof(EntitySettings).IsAssignableFrom(t) && t != typeof(EntitySettings))
					{
						types.Add(t);
					}

					if ((t.IsPublic || t.IsNestedPublic) && t.Assembly == typeof(ContentTracker).Assembly)
					{
						foreach (MemberInfo member in t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
						{
							if (member.IsDefined(typeof(ContentSerializerIgnoreAttribute), false))
							{
								ignoredMembers.Add(t, member.Name, new XmlAttributes { XmlIgnore = true });
							}
						}
					}
				}
			}

			settingsTypes = types.ToArray();
		}
	}
}
