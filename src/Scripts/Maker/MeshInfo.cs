/*
 * Pairs a mesh with a list of strings for its materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dallalor.Maker
{
    public class MeshInfo
    {
        public Mesh mesh;
        public List<String> materialList;
    }
}
