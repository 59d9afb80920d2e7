// Stands in for the game client's frame-time graph; it is not rebuilt, records nothing and its texture stays blank.
using UnityEngine;

namespace WelremexDebug
{
    public class Graph
    {
        public Texture2D Texture;

        public Graph(int width, int height)
        {
            Texture = new Texture2D(width, height);
        }

        public void Update(double value)
        {
        }
    }
}
