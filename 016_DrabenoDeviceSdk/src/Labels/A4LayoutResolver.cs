/*
 * Places label items on a grid of equal cells that spans one or more pages. ComputeCells works out
 * one cell size from the page size, margins and gaps. It then walks a running index from
 * startIndex, splitting each index into page, row and column and turning those into top-left
 * offsets in millimetres. Cells come back in item order, so printing can start partway through a
 * sheet and carry on to later pages.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.DeviceSdk.Labels
{
    public static class A4LayoutResolver
    {
        /// <summary>
        /// 単ページあたりのセル数
        /// </summary>
        public static int CellsPerPage(A4LayoutProfile layout)
            => layout.Rows * layout.Columns;

        /// <summary>
        /// 1セルの幅・高さを計算
        /// ページ幅・マージン・ギャップから、各セルに割り当てられる寸法を算出
        /// </summary>
        private static (decimal CellWidthMm, decimal CellHeightMm) ComputeCellSize(A4LayoutProfile layout)
        {
            // Both margins and the Columns - 1 gaps between columns are removed before dividing.
            // For example, width 210 with margins of 5 and 5, 3 columns and a gap of 2 gives 210 -
            // 10 - 4 = 196, so each cell is about 65.33 wide.
            decimal usableW = layout.PageWidthMm
                            - layout.MarginLeftMm
                            - layout.MarginRightMm
                            - (layout.Columns - 1) * layout.HGapMm;

            decimal usableH = layout.PageHeightMm
                            - layout.MarginTopMm
                            - layout.MarginBottomMm
                            - (layout.Rows - 1) * layout.VGapMm;

            // A Rows or Columns value of zero makes this decimal division throw
            // DivideByZeroException.
            return (usableW / layout.Columns, usableH / layout.Rows);
        }

        /// <summary>
        /// 指定アイテム数分のセル配置を計算
        /// </summary>
        /// <param name="layout">A4 レイアウト設定</param>
        /// <param name="startIndex">先頭アイテムを配置するセルの通しインデックス（ページをまたいで数える）</param>
        /// <param name="itemCount">レンダリング対象アイテム数</param>
        /// <remarks>
        /// 返却セルは「アイテム順」で並ぶ。PageIndex は
        /// (startIndex + itemIndex) / CellsPerPage で確定する。
        /// </remarks>
        public static IReadOnlyList<TileCell> ComputeCells(
            A4LayoutProfile layout,
            int startIndex,
            int itemCount)
        {
            // A zero or negative count returns an empty array before the layout is read.
            if (itemCount <= 0) return Array.Empty<TileCell>();

            int perPage = CellsPerPage(layout);
            // The size is computed once, and every returned cell shares it.
            var (cellW, cellH) = ComputeCellSize(layout);

            var cells = new List<TileCell>(itemCount);
            int absIdx = startIndex;

            for (int i = 0; i < itemCount; i++)
            {
                // Cells fill row by row. With 8 rows and 3 columns, index 25 lands on page 1 at
                // position 1, which is row 0, column 1.
                int pageIdx = absIdx / perPage;
                int inPageIdx = absIdx % perPage;
                int row = inPageIdx / layout.Columns;
                int col = inPageIdx % layout.Columns;

                // Each earlier column adds one cell width and one gap; rows do the same using the
                // vertical gap.
                decimal x = layout.MarginLeftMm + col * (cellW + layout.HGapMm);
                decimal y = layout.MarginTopMm + row * (cellH + layout.VGapMm);

                cells.Add(new TileCell(
                    PageIndex: pageIdx,
                    Row: row,
                    Col: col,
                    XMm: x,
                    YMm: y,
                    CellWidthMm: cellW,
                    CellHeightMm: cellH));

                absIdx++;
            }

            return cells;
        }

        /// <summary>
        /// ページ内の 1 セル位置
        /// </summary>
        public sealed record TileCell(
            int PageIndex,    // 論理ページ（0-based）
            int Row,
            int Col,
            decimal XMm,      // 左上座標（ページ左端から）
            decimal YMm,      // 左上座標（ページ上端から）
            decimal CellWidthMm,
            decimal CellHeightMm);

        /// <summary>
        /// A4 ラベルシート用レイアウト設定
        /// </summary>
        public sealed record A4LayoutProfile(
            decimal PageWidthMm,
            decimal PageHeightMm,
            decimal MarginTopMm,
            decimal MarginBottomMm,
            decimal MarginLeftMm,
            decimal MarginRightMm,
            int Rows,
            int Columns,
            decimal HGapMm,
            decimal VGapMm);
    }
}
