namespace ZalteVan
{
    /// <summary>Ferramenta escolhida na coluna ao lado da seleção; None move e redimensiona.</summary>
    internal enum Tool
    {
        None,
        Pen,
        Line,
        Arrow,
        Rectangle,
        Ellipse,
        Highlight,
        Text,
        Pixelate
    }

    /// <summary>Formas que ShapeAnnotation desenha entre os pontos A e B.</summary>
    internal enum ShapeKind
    {
        Line,
        Arrow,
        Rectangle,
        Ellipse,
        HighlightBox,
        Pixelate,
        Spotlight
    }

    internal enum ArrowStyle
    {
        Filled,
        Open,
        Double
    }

    internal enum HighlightStyle
    {
        Marker,
        Box,
        Spotlight
    }
}
