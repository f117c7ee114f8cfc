/*
 * Parses a Wavefront .obj file line by line into a Scene, turning face corners into zero-based
 * vertex indices and appending them to the index list in triples. It then fills the scene's
 * bounding box from the vertices. Numbers are parsed with the invariant culture, so a '.' decimal
 * point is expected whatever the machine's locale.
 */
using System;
using System.Globalization;
using System.IO;

namespace VoxelLib
{
    // Wavefront .obj: the vertices and the faces, as triangles; all other lines are passed over
    public static class Obj
    {
        public static Scene Read(string path)
        {
            var scene = new Scene();
            foreach (string line in File.ReadLines(path))
            {
                // Splitting on spaces and tabs and dropping empty entries accepts runs of
                // whitespace and turns a blank line into no parts.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;

                if (parts[0] == "v")
                {
                    // Only the first three numbers are read, so an optional w is ignored; a line
                    // with fewer than three throws.
                    scene.vertices.Add(new Vector3(double.Parse(parts[1], CultureInfo.InvariantCulture),
                                                   double.Parse(parts[2], CultureInfo.InvariantCulture),
                                                   double.Parse(parts[3], CultureInfo.InvariantCulture)));
                }
                else if (parts[0] == "f")
                {
                    // corners as v, v/vt, v//vn or v/vt/vn; 1-based, or negative counting back from the last vertex
                    var corners = new uint[parts.Length - 1];
                    for (int i = 0; i < corners.Length; i++)
                    {
                        // Keeps only the vertex index before the first slash: 7/3/2 gives 7.
                        int index = int.Parse(parts[i + 1].Split('/')[0], CultureInfo.InvariantCulture);
                        // 1 becomes 0; -1 with 10 vertices read so far becomes 9, the latest one,
                        // so negative indices count back only from the vertices above this line.
                        corners[i] = (uint)(index < 0 ? scene.vertices.Count + index : index - 1);
                    }
                    // a fan from the first corner
                    for (int i = 2; i < corners.Length; i++)
                    {
                        // A quad 0 1 2 3 becomes the triangles (0 1 2) and (0 2 3); a face of
                        // fewer than three corners adds none.
                        scene.indices.Add(corners[0]);
                        scene.indices.Add(corners[i - 1]);
                        scene.indices.Add(corners[i]);
                    }
                }
            }

            // With no vertices the box stays at the default zero vectors.
            if (scene.vertices.Count > 0)
            {
                Vector3 min = scene.vertices[0], max = scene.vertices[0];
                foreach (Vector3 v in scene.vertices)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                scene.boundingBoxMin = min;
                scene.boundingBoxMax = max;
            }
            return scene;
        }
    }
}
