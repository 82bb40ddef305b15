/*
 * Rewrites low-level method bodies into source-like forms after each node's children have been
 * visited. Accessor calls become property, indexer and event operations, and operator methods
 * become unary or binary expressions. Struct constructor calls on a location become assignments
 * from a construction, and multi-operand array constructors become array creations. It also
 * simplifies comparisons, type tests, dereferences of addresses and null stored into value types.
 * Each override returns either the original node, possibly changed in place, or a new node that
 * replaces it.
 */
namespace System.Compiler
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    internal class BlockPreprocessor : BaseRewritingVisitor
    {

        #region Expression translation

        /// <summary>
        /// The expression is rewritten first, so nested calls are already in source form; a void
        /// call to a one-argument setter, obj.set_X(5), becomes obj.X = 5.
        /// </summary>
        public override Statement VisitExpressionStatement(ExpressionStatement statement)
        {
            // could be void property setter and object constructor

            statement.Expression = VisitExpression(statement.Expression);

            MethodCall call;
            if (Utils.IsVoidCall(statement.Expression, out call))
            {
                MemberBinding mb = (MemberBinding)call.Callee;
                // A call through a function pointer has no Method to inspect, so it stays as it
                // is.
                if (mb.BoundMember.NodeType != NodeType.FunctionPointer)
                {
                    Method m = (Method)mb.BoundMember;

                    Property p;

                    if (Utils.IsPropertySetter(m, out p))
                    {

                        if (call.Operands.Count == 1)
                        {
                            mb.BoundMember = p;
                            // The rebound member takes the setter's value-parameter type, since
                            // the setter itself returns void.
                            mb.Type = m.Parameters[0].Type;

                            return new AssignmentStatement(mb, call.Operands[0]) { SourceContext = statement.SourceContext };
                        }
                        else
                        {
                            // Indexed setters that are not the type's default member stay as
                            // calls.
                            if (m.DeclaringType.DefaultMembers.Contains(p))
                            {
                                // The last operand is the value and the rest are indices:
                                // set_Item(i, j, v) has 3 operands, so n = 2, giving obj[i, j] = v
                                // with the type of parameter 2.
                                int n = call.Operands.Count - 1;
                                ExpressionList operands = new ExpressionList(n);
                                for (int i = 0; i < n; i++)
                                    operands.Add(call.Operands[i]);

                                return new AssignmentStatement(
                                    new Indexer2(mb.TargetObject, p, operands, m.Parameters[n].Type),
                                    call.Operands[n]) { SourceContext = statement.SourceContext };
                            }
                        }
                    }
                    else if (m.NodeType == NodeType.InstanceInitializer && m.DeclaringType.NodeType == NodeType.Struct)
                    {
                        Expression lhs = null;
                        // A constructor called on this is left as a call; for a popped address the
                        // struct is reached by dereference, for &x it is x itself, and any other
                        // target is left unchanged.
                        if (mb.TargetObject.NodeType != NodeType.This)
                        {
                            switch (mb.TargetObject.NodeType)
                            {
                                case NodeType.Pop:
                                    lhs = new AddressDereference(mb.TargetObject, m.DeclaringType);
                                    break;
                                case NodeType.AddressOf:
                                    lhs = ((UnaryExpression)mb.TargetObject).Operand;
                                    break;
                                default:
                                    return statement;
                            }


                            // The receiver is cleared so the Construct has no target, giving lhs =
                            // new S(args).
                            mb.TargetObject = null;
                            return new AssignmentStatement(lhs, new Construct(mb, call.Operands, m.DeclaringType)) { SourceContext = statement.SourceContext };
                        }
                    }
                }
            }
            return statement;
        }

        public override Expression VisitMethodCall(MethodCall call)
        {
            base.VisitMethodCall(call);

            // The callee is assumed to be a member binding; bindings to anything other than a
            // Method are returned unchanged.
            MemberBinding mb = (MemberBinding)call.Callee;
            if (mb.BoundMember.NodeType != NodeType.Method)
                return call;

            Method m = (Method)mb.BoundMember;

            Property p;
            // A getter with no operands becomes obj.P, while one with operands becomes obj[a, b]
            // only for the default member; other indexed getters stay calls.
            if (Utils.IsPropertyGetter(m, out p))
            {
                if (call.Operands.Count == 0)
                {
                    mb.BoundMember = p;
                    return mb;
                }
                else if (m.DeclaringType.DefaultMembers.Contains(p))
                {
                    return new Indexer2(mb.TargetObject, p, call.Operands, m.ReturnType);
                }
                return call;
            }

            NodeType overloadedOperator;
            // Operator methods return a node type, and default(NodeType) means none; a one-operand
            // explicit conversion keeps its target type as a literal second operand, Nop drops the
            // call entirely, and two operands make a binary expression.
            if ((overloadedOperator = Utils.TryGetOverloadedOperator(m)) != default(NodeType))
            {
                ExpressionList operands = call.Operands;
                if (operands.Count == 1)
                {
                    if (overloadedOperator == NodeType.ExplicitCoercion)
                    {
                        return new BinaryExpression(operands[0], new Literal(m.ReturnType, SystemTypes.Type), overloadedOperator, m.ReturnType);
                    }
                    else if (overloadedOperator == NodeType.Nop)
                    {
                        return operands[0];
                    }
                    else
                    {
                        return new UnaryExpression(operands[0], overloadedOperator, m.ReturnType);
                    }
                }
                else
                {
                    return new BinaryExpression(operands[0], operands[1], overloadedOperator, m.ReturnType);
                }
            }
            else if (m.IsSpecialName)
            {
                string name = m.Name.Name;
                // The first letter tells the two prefixes apart; Substring(4) strips "add_" and
                // Substring(7) strips "remove_", so remove_Click gives Click and the call becomes
                // Click -= handler.
                if (name.StartsWith("add_") || name.StartsWith("remove_"))
                {
                    bool isAdd = name[0] == 'a';
                    Event e = m.DeclaringType.GetEvent(Identifier.For(isAdd ? name.Substring(4) : name.Substring(7)));
                    if (e == null) return call;

                    mb.BoundMember = e;

                    return new BinaryExpression(mb, call.Operands[0], isAdd ? NodeType.Add_Eq : NodeType.Sub_Eq);
                }
            }
            else if (call.Operands.Count == 1 && call.Operands[0].NodeType == NodeType.Ldtoken)
            {
                // convert typeof(X)
                if (m.Name.Name == "GetTypeFromHandle")
                    return new UnaryExpression(((UnaryExpression)call.Operands[0]).Operand, NodeType.Typeof , CoreSystemTypes.Type);      
            }

            return call;
        }

        public override Expression VisitConstruct(Construct cons)
        {
            cons = (Construct)base.VisitConstruct(cons);

            // Only constructs with two or more operands bound to an array type's constructor turn
            // into array creations, with the operands as sizes.
            if (cons.Operands != null  && cons.Operands.Count > 1 
                && cons.Constructor.NodeType == NodeType.MemberBinding
                && ((MemberBinding)cons.Constructor).BoundMember is InstanceInitializer)
            {

                InstanceInitializer init = (InstanceInitializer)((MemberBinding) cons.Constructor).BoundMember;
                if (init.DeclaringType.NodeType == NodeType.ArrayType)
                    return new ConstructArray(((ArrayType)init.DeclaringType).ElementType, cons.Operands, null) { Type = init.DeclaringType };
                
            }

            return cons;
        }

        public override Expression VisitBinaryExpression(BinaryExpression binaryExpression)
        {
            base.VisitBinaryExpression(binaryExpression);
            switch (binaryExpression.NodeType)
            {
                case NodeType.Castclass:
                    // A cast applied to an addition or subtraction is dropped, and the arithmetic
                    // node replaces it.
                    if (binaryExpression.Operand1.NodeType == NodeType.Add || binaryExpression.Operand1.NodeType == NodeType.Sub)
                        binaryExpression = (BinaryExpression)binaryExpression.Operand1;
                    break;

                case NodeType.Ckfinite:
                    break;

                case NodeType.Ceq:
                case NodeType.Cgt:
                case NodeType.Cgt_Un:
                case NodeType.Clt:
                case NodeType.Clt_Un:
                    // b == 0 -> !b for a boolean b
                    Expression bopnd1 = binaryExpression.Operand1;
                    if (binaryExpression.NodeType == NodeType.Ceq && Utils.IsBoolean(bopnd1.Type) && Utils.IsLiteralZero(binaryExpression.Operand2))
                        return Utils.Negate(bopnd1);

                    // x as T != null -> x is T
                    if (binaryExpression.NodeType == NodeType.Cgt_Un)
                        if (bopnd1.NodeType == NodeType.Isinst || bopnd1.NodeType == NodeType.Is)
                            if (Utils.IsLiteralNull(binaryExpression.Operand2))
                            {
                                bopnd1.NodeType = NodeType.Is;
                                bopnd1.Type = CoreSystemTypes.Boolean;
                                return bopnd1;
                            }

                    // Comparisons that are not simplified above are typed as Boolean.
                    binaryExpression.Type = CoreSystemTypes.Boolean;
                    break;

                case NodeType.Isinst:
                    // Operand2 is expected to be a literal holding the tested type; for value
                    // types the test becomes a Boolean is-check, while reference types keep the
                    // as-style Isinst.
                    TypeNode t = (TypeNode)((Literal)binaryExpression.Operand2).Value;
                    if (t.IsValueType)
                    {
                        binaryExpression.NodeType = NodeType.Is;
                        binaryExpression.Type = CoreSystemTypes.Boolean;
                    }
                    break;
            }
            return binaryExpression;
        }

        public override Expression VisitAddressDereference(AddressDereference deref)
        {
            deref.Address = VisitExpression(deref.Address);
            // *&x => x
            if (deref.Address.NodeType == NodeType.AddressOf)
            {
                Expression e = ((UnaryExpression)deref.Address).Operand;
                // The dereference is removed only when the types are the same object, so a
                // dereference that reads x as a different type is kept.
                if (object.ReferenceEquals(e.Type, deref.Type)) return e;
            }
            return deref;
        }

        public override Statement VisitAssignmentStatement(AssignmentStatement assignment)
        {
            Statement stmt = base.VisitAssignmentStatement(assignment);
            // The null fix applies only when the base visitor did not replace the assignment; null
            // stored into a value-type target becomes a default construction of that type.
            if (stmt == assignment)
            {
                if (Utils.IsLiteralNull(assignment.Source) && assignment.Target.Type.IsValueType)
                {
                    assignment.Source = new Construct(new Literal(assignment.Target.Type), null, assignment.Target.Type);
                }
            }
            return stmt;
        }
        #endregion Expression translation
    }
}
