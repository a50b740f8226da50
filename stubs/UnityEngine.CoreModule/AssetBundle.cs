// Stand-in for the Unity engine's AssetBundle. It reads the mod's placeholder bundle: plain text,
// one asset a line, "Type [name] [length]"; an indented line is a child object or a component of
// the object above it (two spaces a level). Names are matched ignoring case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        /// <summary>Returns null when the data is not a readable bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            var objects = new List<GameObject>();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.TrimEnd('\r')))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                    continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Type type = Type.GetType(parts[0]);
                if (type == null || depth > objects.Count || (depth == 0 && typeof(Component).IsAssignableFrom(type)))
                    return null;
                objects.RemoveRange(depth, objects.Count - depth);
                if (typeof(Component).IsAssignableFrom(type))
                {
                    objects[depth - 1].AddComponent(type);
                    continue;
                }

                Object asset = type == typeof(GameObject) ? new GameObject(parts[1]) { isAsset = true } : (Object)Activator.CreateInstance(type, true);
                asset.name = parts[1];
                if (parts.Length > 2)
                    type.GetProperty("length").SetValue(asset, float.Parse(parts[2], CultureInfo.InvariantCulture));
                if (depth == 0)
                    bundle.assets.Add(asset);
                if (asset is GameObject obj)
                {
                    if (depth > 0)
                        obj.transform.SetParent(objects[depth - 1].transform, false);
                    objects.Add(obj);
                }
            }

            return bundle.assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAssetWithSubAssets<T>(name).FirstOrDefault();

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public string[] GetAllAssetNames() => assets.Select(asset => asset.name).Distinct().ToArray();

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object =>
            assets.OfType<T>().Where(asset => string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}
