/*
 * Builds the Unity meshes for a bomb effect: a reusable 41-by-49 vertex grid for the column, dome
 * and two fireball bodies, a four-ray fan, a ground ring and a two-sided pulse disk. Column
 * creates the grid with zero positions and a fixed topology. The Write methods refill a
 * caller-supplied position array each frame from a TU1MegaBombPlan.Frame, using the same index
 * formula that built the triangles. Dome and Body reuse Column's topology, and Dome bakes in a
 * fixed hemisphere shape. Every mesh except PulseDisk gets opaque white vertex colors from
 * WhiteColors, and PulseDisk writes its own alpha falloff.
 */
using System;
using UnityEngine;

public static class TU1MegaBombGeometry
{
    public const int ColumnRows = 40;
    public const int ColumnSides = 48;

    public static Mesh Column()
    {
        // One extra row and one extra side give seam vertices, so u reaches exactly 1 while the
        // last side repeats the first angle.
        int vertexCount = (ColumnRows + 1) * (ColumnSides + 1);
        Vector3[] vertices = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        for (int row = 0; row <= ColumnRows; row++)
        {
            for (int side = 0; side <= ColumnSides; side++)
            {
                uvs[row * (ColumnSides + 1) + side] = new Vector2(side / (float)ColumnSides, row / (float)ColumnRows);
            }
        }
        // Positions stay at zero here; WriteColumn or WriteBody must fill an array of at least
        // vertexCount (2009) entries before the shape is visible.
        Mesh mesh = new Mesh();
        mesh.name = "V6_MorphingWhiteHotColumn";
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = GridTriangles(ColumnRows, ColumnSides);
        WhiteColors(mesh);
        return mesh;
    }

    /// <summary>
    /// Vertex (row, side) sits at row * (sides + 1) + side. Each grid cell becomes two triangles.
    /// With sides 48, cell (0, 0) uses vertices 0, 49 and 1, then 1, 49 and 50.
    /// </summary>
    private static int[] GridTriangles(int rows, int sides)
    {
        int[] triangles = new int[rows * sides * 6];
        int index = 0;
        for (int row = 0; row < rows; row++)
        {
            for (int side = 0; side < sides; side++)
            {
                int current = row * (sides + 1) + side;
                int next = current + sides + 1;
                triangles[index++] = current;
                triangles[index++] = next;
                triangles[index++] = current + 1;
                triangles[index++] = current + 1;
                triangles[index++] = next;
                triangles[index++] = next + 1;
            }
        }
        return triangles;
    }

    /// <summary>
    /// Uses the same index layout as Column; v runs from 0 to 1 by row and the angle from 0 to 2π
    /// by side.
    /// </summary>
    public static void WriteColumn(TU1MegaBombPlan.Frame f, Vector3[] positions)
    {
        for (int row = 0; row <= ColumnRows; row++)
        {
            for (int side = 0; side <= ColumnSides; side++)
            {
                positions[row * (ColumnSides + 1) + side] = TU1MegaBombPlan.ColumnPoint(f, row / (float)ColumnRows, side * Mathf.PI * 2f / ColumnSides);
            }
        }
    }

    /// <summary>
    /// Keeps Column's triangles and uvs and overwrites positions with a unit hemisphere of height v
    /// and radius sqrt(1 - v²). Row 20 gives v 0.5 and radius about 0.866; the top row collapses to
    /// the apex.
    /// </summary>
    public static Mesh Dome()
    {
        Mesh mesh = Column();
        mesh.name = "Early_Expanding_Blue_Dome";
        Vector3[] vertices = mesh.vertices;
        for (int row = 0; row <= ColumnRows; row++)
        {
            for (int side = 0; side <= ColumnSides; side++)
            {
                float v = row / (float)ColumnRows;
                float theta = side * Mathf.PI * 2f / ColumnSides;
                // Math.Max keeps rounding from passing a negative value to the square root.
                float radius = (float)Math.Sqrt(Math.Max(0f, 1f - v * v));
                vertices[row * (ColumnSides + 1) + side] = new Vector3((float)Math.Cos(theta) * radius, v, (float)Math.Sin(theta) * radius);
            }
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Shares Column's grid, so WriteBody must fill the same 2009 positions.
    /// </summary>
    public static Mesh Body(bool upper)
    {
        Mesh mesh = Column();
        mesh.name = upper ? "Independent_Rising_Upper_Fireball" : "Independent_Lower_Fireball";
        return mesh;
    }

    public static void WriteBody(TU1MegaBombPlan.Frame f, Vector3[] positions, bool upper)
    {
        for (int row = 0; row <= ColumnRows; row++)
        {
            for (int side = 0; side <= ColumnSides; side++)
            {
                positions[row * (ColumnSides + 1) + side] = TU1MegaBombPlan.BodyPoint(f, row / (float)ColumnRows, side * Mathf.PI * 2f / ColumnSides, upper);
            }
        }
    }

    /// <summary>
    /// Four rays of 4 rows by 3 columns make 12 vertices each, which fills the 48 entries. A 3-by-2
    /// grid yields 36 indices per ray, and four rays give 144.
    /// </summary>
    public static Mesh Rays()
    {
        Vector3[] vertices = new Vector3[ColumnSides];
        Vector2[] uvs = new Vector2[vertices.Length];
        int[] triangles = new int[144];
        int[] rayTriangles = GridTriangles(3, 2);
        for (int ray = 0; ray < 4; ray++)
        {
            for (int row = 0; row <= 3; row++)
            {
                for (int column = 0; column <= 2; column++)
                {
                    uvs[ray * 12 + row * 3 + column] = new Vector2(column / 2f, row / 3f);
                }
            }
            for (int i = 0; i < rayTriangles.Length; i++)
            {
                // Shifts each ray's local indices by ray * 12 so the rays stay separate strips.
                triangles[ray * rayTriangles.Length + i] = ray * 12 + rayTriangles[i];
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "ExactlyFourTranslucentEpicenterRays";
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        WhiteColors(mesh);
        return mesh;
    }

    public static void WriteRays(TU1MegaBombPlan.Frame f, Vector3[] positions)
    {
        for (int ray = 0; ray < 4; ray++)
        {
            // RayAngle is in degrees, and the four rays sit 90 degrees apart before conversion to
            // radians.
            float angle = (f.RayAngle + 90 * ray) * Mathf.PI / 180f;
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            for (int row = 0; row <= 3; row++)
            {
                for (int column = 0; column <= 2; column++)
                {
                    float along = row / 3f;
                    float distance = along * f.RayLength;
                    // Column 0, 1 and 2 map to -1, 0 and +1 across the ray, so the half-width
                    // grows from 0.15 at the base to 10.15 at the tip.
                    float offset = (column - 1) * (0.15f + along * 10f);
                    // Rotates the local (distance, offset) pair by the ray angle in the x-z plane
                    // and lifts the ray from height 3 by 0.17 per unit of distance. With angle
                    // 90°, x is -offset and z is distance.
                    positions[ray * 12 + row * 3 + column] = new Vector3(cos * distance - sin * offset, 3f + distance * 0.17f, sin * distance + cos * offset);
                }
            }
        }
    }

    /// <summary>
    /// Each side has four corners: outer bottom, outer top, inner top at radius 0.93, and inner
    /// bottom.
    /// </summary>
    public static Mesh GroundRing(int sides = 128)
    {
        Vector3[] vertices = new Vector3[(sides + 1) * 4];
        Vector2[] uvs = new Vector2[vertices.Length];
        int[] triangles = new int[sides * 18];
        int index = 0;
        for (int side = 0; side <= sides; side++)
        {
            float theta = side * Mathf.PI * 2f / sides;
            float cos = (float)Math.Cos(theta);
            float sin = (float)Math.Sin(theta);
            vertices[side * 4] = new Vector3(cos, 0f, sin);
            vertices[side * 4 + 1] = new Vector3(cos, 1f, sin);
            vertices[side * 4 + 2] = new Vector3(cos * 0.93f, 1f, sin * 0.93f);
            vertices[side * 4 + 3] = new Vector3(cos * 0.93f, 0f, sin * 0.93f);
            for (int corner = 0; corner < 4; corner++)
            {
                // u reaches 12 at the seam side, so a repeating texture tiles 12 times around; v
                // steps 0, 1/3, 2/3 and 1 over the corners.
                uvs[side * 4 + corner] = new Vector2(side / (float)sides * 12f, corner / 3f);
            }
            // The last side only supplies seam vertices. Its three faces (outer wall, top, inner
            // wall) would point past the array, and no face joins inner bottom to outer bottom.
            if (side != sides)
            {
                for (int face = 0; face < 3; face++)
                {
                    int current = side * 4 + face;
                    triangles[index++] = current;
                    triangles[index++] = current + 4;
                    triangles[index++] = current + 1;
                    triangles[index++] = current + 1;
                    triangles[index++] = current + 4;
                    triangles[index++] = current + 5;
                }
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "ContinuousWhiteWave_Rim";
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        WhiteColors(mesh);
        return mesh;
    }

    /// <summary>
    /// Builds two identical disks, at y -0.5 and +0.5. Each has (rings + 1) rings of (sides + 1)
    /// vertices, which gives the 12 indices per cell across both layers.
    /// </summary>
    public static Mesh PulseDisk(int sides = 128, int rings = 16)
    {
        int ringVertices = sides + 1;
        int layerVertices = (rings + 1) * ringVertices;
        Vector3[] vertices = new Vector3[layerVertices * 2];
        Vector2[] uvs = new Vector2[vertices.Length];
        Color[] colors = new Color[vertices.Length];
        int[] triangles = new int[rings * sides * 12];
        int index = 0;
        for (int layer = 0; layer < 2; layer++)
        {
            for (int ring = 0; ring <= rings; ring++)
            {
                for (int side = 0; side <= sides; side++)
                {
                    float radius = ring / (float)rings;
                    float theta = side * Mathf.PI * 2f / sides;
                    float cos = (float)Math.Cos(theta);
                    float sin = (float)Math.Sin(theta);
                    int current = layer * layerVertices + ring * ringVertices + side;
                    vertices[current] = new Vector3(cos * radius, layer == 0 ? -0.5f : 0.5f, sin * radius);
                    uvs[current] = new Vector2(0.5f + cos * radius * 0.5f, 0.5f + sin * radius * 0.5f);
                    // A Gaussian band peaks at radius 0.67. There alpha is 0.89 before the edge
                    // fade; at the center the band is near zero and alpha is about 0.24.
                    float band = (float)Math.Exp(-Math.Pow((radius - 0.67f) / 0.23f, 2d));
                    float alpha = (0.24f + 0.65f * band) * (1f - TU1MegaBombPlan.Smooth(0.77f, 1f, radius));
                    colors[current] = new Color(1f, 1f, 1f, alpha);
                    // The outermost ring and the seam side start no cell, because their neighbours
                    // lie outside this layer's grid.
                    if (ring != rings && side != sides)
                    {
                        int outer = current + ringVertices;
                        triangles[index++] = current;
                        triangles[index++] = outer;
                        triangles[index++] = current + 1;
                        triangles[index++] = current + 1;
                        triangles[index++] = outer;
                        triangles[index++] = outer + 1;
                    }
                }
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "Filled_Feathered_Blue_Pulse_Disk";
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.colors = colors;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Sizes the array from mesh.vertexCount, so vertices must be assigned before this is called.
    /// </summary>
    private static void WhiteColors(Mesh mesh)
    {
        Color[] colors = new Color[mesh.vertexCount];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = Color.white;
        }
        mesh.colors = colors;
    }
}
