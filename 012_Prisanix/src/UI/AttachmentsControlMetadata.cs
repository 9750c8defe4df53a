using Prisanix.Core;
using Prisanix.Metadata;
using System;
using System.Collections.Concurrent;
using Prisanix;
using System.Xml.Serialization;
using System.Linq.Expressions;

namespace Prisanix.UI
{
	/// <summary>
	/// Метаданные плиточного
	/// элемента просмотра с сохраненными изображениями
	/// </summary>
	[Serializable]
    [ParametrizedAlias("AttachmentsControl")]
    public class AttachmentsControlMetadata : ControlMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // Tile size defaults to 200 wide by 170 high only when the configuration gives no
            // value; an explicit value, even zero, is kept.
            if (!HaveParam(nameof(TileHeight)))
                TileHeight = 170;
            if (!HaveParam(nameof(TileWidth)))
                TileWidth = 200;
            // The base load runs after the tile defaults are set, so it already sees both tile
            // dimensions.
            base.OnLoad();
        }
        /// <summary>
        /// Имя метаданных 
        /// объекта клиетского приложения, к которому
        /// присоединены изображения
        /// </summary>
        /// <example>
        /// @Clients
        /// </example>
        public string Object
        {
            // Object holds the client metadata name, for example "@Clients", while ObjectName
            // holds the database object name; the two are separate parameters.
            get { return GetParameter<string>(nameof(Object)); }
            set { SetParameter(value, nameof(Object)); }
        }
        /// <summary>
        /// Имя объекта базы данных,
        /// к которому присоединены изображения
        /// </summary>
        public string ObjectName
        {
            get { return GetParameter<string>(nameof(ObjectName)); }
            set { SetParameter(value, nameof(ObjectName)); }
        }
        /// <summary>
        /// Выводить заголовки
        /// чуть ниже каждого изображения
        /// </summary>
        public bool ShowNames
        {
            get { return GetParameter<bool>(nameof(ShowNames)); }
            set { SetParameter(value, nameof(ShowNames)); }
        }
        /// <summary>
        /// Ширина изображения
        /// </summary>
        public int TileWidth
        {
            get { return GetParameter<int>(nameof(TileWidth)); }
            set { SetParameter(value, nameof(TileWidth)); }
        }
        /// <summary>
        /// Высота изображения
        /// </summary>
        public int TileHeight
        {
            get { return GetParameter<int>(nameof(TileHeight)); }
            set { SetParameter(value, nameof(TileHeight)); }
        }

    }
}
