using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace MetaUI
{
    public class TraitTree
    {        
        public Trait Root { get; set; }

        [XmlIgnore]
        public MetaSettings Settings;

        [XmlIgnore]
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }

        [XmlElement("References")]
        public List<string> References = new List<string>();

        public List<string> Javascripts = new List<string>();

        /// <summary>
        /// Moves the other tree's top-level traits under newParent, or under this Root when null;
        /// includeNewRoot is ignored.
        /// </summary>
        public void MergeTraits(TraitTree other, Trait newParent, bool includeNewRoot)
        {
            if (newParent == null) newParent = Root;
            foreach (Trait t in other.Root.Children)
            {
                newParent.AddChild(t);
            }
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public static class ReferenceHelper
    {
        public static TraitTree LoadTree(Stream stream)
        {
            // Takes ownership of the stream and disposes it after reading it as UTF-8 text.
            using (Stream dsfStream = stream)
            using (StreamReader dsfReader = new StreamReader(dsfStream, System.Text.Encoding.UTF8))
            {
                return LoadTree(dsfReader.ReadToEnd());
            }
        }

        public static TraitTree LoadTree(string content)
        {
            return JsonConvert.DeserializeObject<TraitTree>(content);        
        }

        public static void MergeReferences(TraitTree tree)
        {
            MergeBranch(tree, tree.Root);
        }

        /// <summary>
        /// Visits every trait depth-first; a null trait or one without children ends that branch.
        /// </summary>
        private static void MergeBranch(TraitTree tree, Trait meta)
        {
            if (meta?.Children == null) return;
            foreach (Trait child in meta.Children)
            {
                MergeBranch(tree, child);
            }
        }
    }    
}
