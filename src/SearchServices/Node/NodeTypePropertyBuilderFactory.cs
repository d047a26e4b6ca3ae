/*
 * Chooses the property builder for a node type string. Builders are indexed by their
 * SupportedType, two groups of type aliases map to the "news-article" and "news-category"
 * builders, and every other type gets the injected default builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.SLibrary.Business.SearchServices.Node;

namespace GALREVAN.SLibrary.Business.SearchServices.Node
{
    public class NodeTypePropertyBuilderFactory : INodeTypePropertyBuilderFactory
    {
        private readonly Dictionary<string, INodeTypePropertyBuilder> _builders;
        private readonly INodeTypePropertyBuilder _defaultBuilder;

        public NodeTypePropertyBuilderFactory(
            IEnumerable<INodeTypePropertyBuilder> builders,
            INodeTypePropertyBuilder defaultBuilder)
        {
            // Keys ignore case, so two builders whose SupportedType differs only in case make
            // ToDictionary throw ArgumentException.
            _builders = builders.ToDictionary(
                b => b.SupportedType,
                b => b,
                StringComparer.OrdinalIgnoreCase);
            _defaultBuilder = defaultBuilder ?? throw new ArgumentNullException(nameof(defaultBuilder));
        }

        public INodeTypePropertyBuilder GetBuilder(string type)
        {
            // The switch compares exactly, so "News-Article" or a null type reaches the default
            // builder. A mapped alias throws KeyNotFoundException when no builder declared that
            // key.
            return type switch
            {
                "news-article" or "newspaper-article" => _builders["news-article"],
                "news-category" or "highlight-category" or "events" or "newspaper-category" => _builders["news-category"],
                _ => _defaultBuilder,
            };
        }
    }
}
