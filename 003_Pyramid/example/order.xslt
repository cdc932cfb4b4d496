<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:o="urn:example:orders">
  <xsl:output method="text" />
  <xsl:template match="/o:order">
    <xsl:text>Order </xsl:text><xsl:value-of select="@id" /><xsl:text> for </xsl:text><xsl:value-of select="o:customer" />
    <xsl:for-each select="o:item">
      <xsl:text>&#10;  </xsl:text><xsl:value-of select="@qty" /><xsl:text> x </xsl:text><xsl:value-of select="." />
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
