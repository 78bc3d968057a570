/*
 * Turns the configured nest nodes into nest alternatives for a nested-logit component, pairing
 * each node with its result by array index, attaching alternatives, then linking child nests.
 */
using System;
using ModelFramework;

using logsum = System.Double;

namespace ModelComponent
{
    public abstract class NestedModelComponent : ModelComponent
    {
        public NestNode[] NestNodes
        {
            get;
            set;
        }

        public ModelFramework.NestAlternative[] NestAlternatives
        {
            get;
            set;
        }

        protected void PrepareNests(IAlternative[] alternatives)
        {
            // For any other logit type, NestAlternatives is left as it was.
            if (this.ModelComponentBase.logitType != "NestedLogit")
            {
                return;
            }

            NestAlternatives = ConstructNestStructureFromNestNodes(NestNodes, alternatives);
        }

        protected ModelFramework.NestAlternative[] ConstructNestStructureFromNestNodes(NestNode[] nodes, IAlternative[] alternatives)
        {
            var resultArr = new ModelFramework.NestAlternative[nodes.Length];

            for (var i = 0; i < nodes.Length; i++)
            {
                var currentNode = nodes[i];
                // Each nest takes the node's Id and NestCoefficient.
                resultArr[i] = new ModelFramework.NestAlternative(currentNode.Id, currentNode.NestCoefficient);
                currentNode.SetAlternatives(resultArr[i], alternatives);
            }


            // This is a separate pass so that every nest exists before SetChildNests looks up
            // children in resultArr.
            for(var i = 0; i < nodes.Length; i++) 
            {
                var currentNode = nodes[i];
                currentNode.SetChildNests(resultArr[i], resultArr);
            }

            return resultArr;
        }
    }

}
