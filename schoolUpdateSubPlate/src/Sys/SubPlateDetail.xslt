<?xml version="1.0" encoding="utf-8"?>
<!-- 子平台明细：列出板块与模块（ID、NAME） -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/Welsara">
    <h3><xsl:value-of select="@SubPlateName" /></h3>
    <table class="info">
      <tr><th>类别</th><th>ID</th><th>名称</th></tr>
      <xsl:for-each select="Board|Module">
        <tr><td><xsl:choose><xsl:when test="local-name()='Board'">板块</xsl:when><xsl:otherwise>模块</xsl:otherwise></xsl:choose></td><td><xsl:value-of select="@ID" /></td><td><xsl:value-of select="@NAME" /></td></tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
