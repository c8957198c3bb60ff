using System;
using System.Xml;

namespace FiscalPrinterEpsonFP90III.DataClasses
{
    /// <summary>
    /// Structure of ArticleInformation object and relative XML node
    /// </summary>
    public sealed class NodeArticleInfo
    {

        #region Public Members

        /// <summary>
        /// The XML node relative to the Article Information object
        /// </summary>
        public XmlNode ArticleNode { get => _node; }

        /// <summary>
        /// The Article Information object
        /// </summary>
        public ArticleInfo ArticleInformation { get => _articleInfo; }

        #endregion

        #region Private Members

        /// <summary>
        /// Private XML node of relative article information
        /// </summary>
        private readonly XmlNode _node;

        /// <summary>
        /// Private article information object
        /// </summary>
        private readonly ArticleInfo _articleInfo;

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Instance object
        /// </summary>
        /// <param name="node">XML node of related article information</param>
        /// <param name="articleInfo">Article Information object</param>
        public NodeArticleInfo(XmlNode node, ArticleInfo articleInfo)
        {
            // Both arguments are required, and a null for either throws ArgumentNullException. The
            // fields are readonly, so ArticleNode and ArticleInformation never return null and
            // stay paired for the object's whole lifetime.
            _node = node ?? throw new ArgumentNullException("Cannot instance with a null node");
            _articleInfo = articleInfo ?? throw new ArgumentNullException("Cannot instance with a null article info");
        }

        #endregion

    }
}
